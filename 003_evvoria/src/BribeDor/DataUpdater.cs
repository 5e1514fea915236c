using System;
using evvoria;

namespace BribeDorDemoWithNetCoreServer
{
    /// <summary>
    /// Receives the firmware update reports of the pens and writes them to the program's log.
    /// </summary>
    class DataUpdater : IDataUpdater
    {
        private readonly Action<string> log;

        public DataUpdater(Action<string> log)
        {
            this.log = log;
        }

        public void timeoutAfterWrited()
        {
            log("OTA timeout after written");
        }

        public void reportStatus(ulong id, BLEDataSessionStatus status, int progress)
        {
            log(string.Format("{0} OTA {1} {2}%", BribeDor.Util.LongMac2String(id), status, progress));
        }

        public void errorResetMode(ulong id)
        {
            log(string.Format("{0} OTA error, reset mode", BribeDor.Util.LongMac2String(id)));
        }
    }
}
