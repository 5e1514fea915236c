#!/bin/bash
# ./run.sh test  - on a new Debian machine: installs what is missing, builds, starts MariaDB, Redis and the
#                  Kafka stand-in, and runs every test.
# ./run.sh start - builds and starts the program (under xvfb-run where there is no display) with those services.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all

need=""
for p in mono-complete xvfb mariadb-server redis-server libsqlite3-0 gcc; do
    dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi

# MariaDB with the database and user of App.config's ConnectionString
if ! mysqladmin ping >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    (mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
    for i in $(seq 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -e "CREATE DATABASE IF NOT EXISTS norreno; CREATE USER IF NOT EXISTS 'norreno'@'127.0.0.1' IDENTIFIED BY 'norreno'; CREATE USER IF NOT EXISTS 'norreno'@'localhost' IDENTIFIED BY 'norreno'; GRANT ALL ON norreno.* TO 'norreno'@'127.0.0.1'; GRANT ALL ON norreno.* TO 'norreno'@'localhost';"

# Redis
redis-cli -h 127.0.0.1 -p 6379 ping >/dev/null 2>&1 || redis-server --bind 127.0.0.1 --port 6379 --daemonize yes >/dev/null

dotnet build norreno.csproj -v q -nologo | grep -E "error|Error" || true
dotnet build tests/norreno.Tests.csproj -v q -nologo | grep -E "error|Error" || true

# Kafka stand-in (stubs/kafka) on the port of KafkaServerUrl; each run starts from a new one
pkill -f "bin/kafkastub 9092" && sleep 0.5 || true
if ! (exec 3<>/dev/tcp/127.0.0.1/9092) 2>/dev/null; then
    gcc -O2 -Wall -o bin/kafkastub stubs/kafka/kafkastub.c -ldl -lpthread
    (nohup bin/kafkastub 9092 bin/Debug/net48/librdkafka.so penData penDataSummary >/tmp/kafkastub.log 2>&1 &)
    for i in $(seq 20); do (exec 3<>/dev/tcp/127.0.0.1/9092) 2>/dev/null && break; sleep 0.5; done
fi

case "$1" in
    test)
        cd tests/bin/Debug/net48
        xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe norreno.Tests.dll -noshadow -parallel none
        ;;
    start)
        cd bin/Debug/net48
        if [ -n "$DISPLAY" ]; then exec mono norreno.exe; else exec xvfb-run -a mono norreno.exe; fi
        ;;
    *)
        echo "usage: $0 test|start"; exit 2
        ;;
esac
