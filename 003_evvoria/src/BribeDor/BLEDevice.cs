/*
 * Keeps per-pen session state for a pen reached over BLE or WiFi, and stores its offline-download
 * ranges ("sections", start/end dot offsets) in a per-MAC SQLite file. setState(1) resets the
 * session, starts a 10-second dot-count fallback timer and, for BLE, queues the count and
 * storage-size requests. afterFetchedCount receives the pen's dot count. It opens the database if
 * needed, reconciles stored sections with that count and the overlay counter, then starts a range
 * download through syncNext or marks the pen ready. onCreateOfflineData advances the current
 * section batch by batch and moves on to the next one. setState(2) releases timers, writers and
 * the database. lckUpdate serialises setState and afterFetchedCount, which share the section list
 * and counters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Threading;
using System.Threading.Tasks;
using BribeDorDemoCSharp.LiteDB;
using BribeDorDemoWithNetCoreServer;
using BribeDor.Public;
using BribeDor.Public.EvtStruct;
using evvoria.NetCoreServer;
using evvoria;
using _Util = BribeDor.Util;
using BleCmd = evvoria.NetCoreServer.BleCmd;

namespace BribeDor
{
    /// <summary>
    /// Instances come from ByMac; the database is opened lazily on the first dot count of a
    /// session, not at construction.
    /// </summary>
    class BLEDevice
    {
        /// <summary>
        /// Holds the last task started by AsyncRequestDeleteData so a new one is only accepted
        /// after it completes.
        /// </summary>
        Task<int> taskDeleteData;
        Task<int> taskCmds;

        /// <summary>
        /// Cancelled in setState(2); a CancellationTokenSource cannot be reset, so once cancelled
        /// it stays cancelled for this instance.
        /// </summary>
        CancellationTokenSource cancellationToken = new CancellationTokenSource();

        /// <summary>
        /// Firmware image sent by WorkingModeReceived once the pen reports working mode 4 during a
        /// batch update.
        /// </summary>
        public byte[] fwUpdateBytes;

        /// <summary>
        /// Taken by setState and afterFetchedCount so a state change cannot interleave with section
        /// reconciliation.
        /// </summary>
        object lckUpdate = new object();
        /// <summary>
        /// Taken by closeDB.
        /// </summary>
        object lckClose = new object();

        public DataUpdater dataUpdater;

        public RecordManager mRecordManager;

        /// <summary>
        /// The MAC appears in three forms: decimal in the database file name, Util.LongMac2String
        /// in devices.mac and log prefixes, and 12-digit hex (X12) in packet-log file names.
        /// </summary>
        public ulong longmac;

        /// <summary>
        /// Starts at 0 from ByMac; setState handles 1 (session start) and 2 (session end), and
        /// afterFetchedCount does nothing unless it is 1.
        /// </summary>
        public int state = 0;
        /// <summary>
        /// Cleared on every setState call.
        /// </summary>
        public ConcurrentDictionary<int, string> evtDic = new ConcurrentDictionary<int, string>();
        /// <summary>
        /// stopwait signals it and startwait blocks on it for up to 5 seconds.
        /// </summary>
        private AutoResetEvent stopWaitHandle = new AutoResetEvent(false);
        public AutoResetEvent stopWaitHandle_fw = new AutoResetEvent(false);
        /// <summary>
        /// Gates the firmware-update handshake in WorkingModeChanged and WorkingModeReceived.
        /// </summary>
        public bool bBatchUpdate = false;

        public string wifiSessionId;

        private StreamWriter onlineStreamWriter;
        private BinaryWriter onlineBinaryStreamWriter;

        private StreamWriter offlineStreamWriter;
        private BinaryWriter offlineBinaryStreamWriter;
        
        /// <summary>
        /// Section currently requested from the pen. Its state is 1 while downloading and 2 when
        /// finished. syncNext only starts a new section when this is null or finished, and setState
        /// resets it to null.
        /// </summary>
        public EntitySection curOfflineSection;

        public int _dbgval_countSameConnect = 0;

        /// <summary>
        /// First dot count seen this session; 0 means no count yet, so afterFetchedCount treats the
        /// next count as the first one. A pen reporting 0 keeps it at 0.
        /// </summary>
        public int prev_conn_data_pos = 0;
        /// <summary>
        /// Last dot count fully processed by afterFetchedCount; updateOffset sets it to 0 on a
        /// reset.
        /// </summary>
        public int prev_fetch_data_pos = 0;
        /// <summary>
        /// Counts online dots in updateOffset between two dot-count reports; afterFetchedCount sets
        /// it back to 0.
        /// </summary>
        public int countdot_before_sync = 0;
        /// <summary>
        /// onCreateOfflineData only advances sections when this is 2, which requestAllOfflineData
        /// sets on a successful start.
        /// </summary>
        public int modeSyncOffline = 0;
        /// <summary>
        /// Dots from sections completed in the current sync pass. It is added to the current
        /// batch's readedcnt to report overall progress, and zeroed when a pass starts or ends.
        /// </summary>
        private int cntDoneDotsAfterSection = 0;
        public int flag_Notify_Connect = 0;
        public string firmwareVer = "";
        public string ssid = "";

        /// <summary>
        /// Pen storage size, -1 until known; updateOffset clamps the persisted online offset to
        /// storagesize - 1.
        /// </summary>
        public int storagesize = -1;

        /// <summary>
        /// Compared with dbOverlayCnt, the persisted value. When it is larger, afterFetchedCount
        /// shifts stored offsets down by the difference. setState(2) resets it to 0.
        /// </summary>
        public int overlayCnt = 0;

        /// <summary>
        /// Every call to the pen controller goes through TryGetTarget and is skipped when the
        /// controller has been collected.
        /// </summary>
        public WeakReference<PenCtrl> weakPenCtrl;

        /// <summary>
        /// Null until afterFetchedCount opens it and again after closeDB; each database helper
        /// returns early when it is null.
        /// </summary>
        private SQLiteConnection connection = null;
        /// <summary>
        /// Row id of this MAC in the devices table; every section row is written with it.
        /// </summary>
        private int dvId = 0;
        /// <summary>
        /// In-memory copy of devices.onlineOffset, refreshed by openDB and
        /// UpdateDeviceOnlineOffset.
        /// </summary>
        private int dbOnlineOffset = 0;
        /// <summary>
        /// In-memory copy of devices.overlayCnt; openDB loads it and the two update methods keep it
        /// in step with the table.
        /// </summary>
        private int dbOverlayCnt = 0;
        /// <summary>
        /// With OfflineOnly (the default), afterFetchedCount replaces all sections with a single
        /// [0, count) range; otherwise it adds ranges incrementally from the stored online offset.
        /// </summary>
        public PEN_OFFLINE_STORETYPE offlineType = PEN_OFFLINE_STORETYPE.PenOfflineModeOfflineOnly;


        /// <summary>
        /// In-memory mirror of this device's section rows, reloaded from the table on each dot
        /// count. Each element's dbID links it to its row.
        /// </summary>
        private EntitySectionCollection qEntitySectionCollection;
        /// <summary>
        /// Index of the section last handed to syncNext; scans resume at lstSyncIdx + 1, so -1
        /// means start from the first section.
        /// </summary>
        public int lstSyncIdx = -1;

        /// <summary>
        /// 1 while a range download is running and 0 otherwise; it is written only through
        /// setOfflineSyncState.
        /// </summary>
        public int offlineSyncState = 0;

        public BleCmd.InternalConnectStatus phaseConnect;

        void chkTable(string tblName, string colName, int colIdx, string colType, String queryCreate)
        {
            if (connection == null)
                return;
            string checkTableExistsQuery = "SELECT name FROM sqlite_master WHERE type='table' AND name=@tblName;";
            using (SQLiteCommand checkTableExistsCommand = new SQLiteCommand(checkTableExistsQuery, connection))
            {
                checkTableExistsCommand.Parameters.AddWithValue("@tblName", tblName);
                // ExecuteScalar returns null when sqlite_master has no matching row, which sends
                // control to the create branch.
                object tableName = checkTableExistsCommand.ExecuteScalar();
                if (tableName != null && tableName.ToString() == tblName)
                {
                    string tblInfoQuery = string.Format("PRAGMA table_info('{0}')", tblName);
                    using (SQLiteCommand tblInfoCommand = new SQLiteCommand(tblInfoQuery, connection))
                    {
                        using (SQLiteDataReader tblInfoReader = tblInfoCommand.ExecuteReader())
                        {
                            bool columnExists = false;
                            while (tblInfoReader.Read())
                            {
                                string colNameCheck = tblInfoReader.GetString(1);
                                if (colNameCheck == colName)
                                {
                                    columnExists = true;
                                    break;
                                }
                            }
                            if (!columnExists)
                            {
                                // The added column has no default, so existing rows read NULL
                                // there; openDB maps a NULL overlayCnt to 0 and querySections maps
                                // a NULL state to 0.
                                string alterTableQuery = string.Format("ALTER TABLE {0} ADD COLUMN {1} {2};", tblName, colName, colType);
                                // 增加新列
                                using (SQLiteCommand alterCommand = new SQLiteCommand(alterTableQuery, connection))
                                {
                                    alterCommand.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                }
                else
                {
                    // 建表
                    using (SQLiteCommand createCommand = new SQLiteCommand(queryCreate, connection))
                    {
                        // queryCreate runs only when the table is missing; an existing table never
                        // receives its other columns from here.
                        createCommand.ExecuteNonQuery();
                    }
                }
            }
        }
        /// <summary>
        /// Opens the per-MAC database, ensures both tables, then loads this MAC's devices row into
        /// dvId, dbOnlineOffset and dbOverlayCnt, inserting the row when none exists. For example,
        /// longmac 1000 opens "dbs/1000sq.db".
        /// </summary>
        void openDB()
        {
            
            // The file name is the decimal MAC followed by "sq.db" inside a relative "dbs" folder;
            // Version=3 selects the SQLite 3 format.
            connection = new SQLiteConnection(string.Format("Data Source={0};Version=3;", Path.Combine("dbs", string.Format("{0}{1}",longmac,"sq.db"))));
            connection.Open();

            // The reader below reads devices by ordinal (0 id, 1 onlineOffset, 2 mac, 3
            // overlayCnt), so this column order must hold. A column added by chkTable is appended
            // last, so it lands at 3.
            chkTable("devices", "overlayCnt", 3, "INTEGER",
                @"CREATE TABLE IF NOT EXISTS devices (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                onlineOffset INTEGER DEFAULT 0,
                mac TEXT NOT NULL,
                overlayCnt INTEGER DEFAULT 0
            ); ");
            // state records download progress per section: 0 or NULL not yet downloaded, 1
            // downloading, 2 finished.
            chkTable("sections", "state", 1, "INTEGER", @"CREATE TABLE IF NOT EXISTS sections (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                deviceId INTEGER NOT NULL,
                startoffset INTEGER NOT NULL,
                endoffset INTEGER NOT NULL,
                state INTEGER,
                FOREIGN KEY (deviceId) REFERENCES devices(id)
            );");

            using SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM devices WHERE mac = @mac", connection);
            // Matching uses the string form of the MAC, the same form the subquery in
            // querySections uses.
            cmd.Parameters.AddWithValue("@mac", Util.LongMac2String(longmac));
            using SQLiteDataReader reader = cmd.ExecuteReader();
            // If several rows share the MAC, the values of the last row read are kept.
            if (reader.HasRows) {
                while (reader.Read())
                {
                    // 获取当前行的特定列值
                    dvId = reader.GetInt32(0);
                    dbOnlineOffset = reader.GetInt32(1);
                    string mac = reader.GetString(2);
                    // Rows from a table upgraded by chkTable have NULL here.
                    if (!reader.IsDBNull(3))
                    {
                        dbOverlayCnt = reader.GetInt32(3);
                    }
                    else
                    {
                        dbOverlayCnt = 0;
                    }
                }
            }
            else
            {
               using SQLiteCommand insertCommand = new SQLiteCommand("INSERT INTO devices (mac) VALUES (@mac); SELECT last_insert_rowid();", connection);
               insertCommand.Parameters.AddWithValue("@mac", Util.LongMac2String(longmac));
               // The batch returns last_insert_rowid(), which becomes dvId; the new row's
               // onlineOffset and overlayCnt take their defaults of 0.
               dvId = Convert.ToInt32(insertCommand.ExecuteScalar());
               dbOnlineOffset = 0;
            }
        }

        /// <summary>
        /// Reads every section of this MAC into a fresh collection, in the order SQLite returns
        /// them, or returns null with no connection. SQLite INTEGER values arrive boxed as Int64,
        /// so each is unboxed to long and narrowed to int for EntitySection.
        /// </summary>
        EntitySectionCollection querySections()
        {
            if (connection == null)
                return null;
            EntitySectionCollection list = new EntitySectionCollection();
            SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM sections WHERE deviceId IN(SELECT id FROM devices WHERE mac = @mac)", connection);
            cmd.Parameters.AddWithValue("@mac", Util.LongMac2String(longmac));
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    
                    // A direct (long) unbox; it would throw on NULL, so only state is checked for
                    // DBNull.
                    long valId = (long)reader["id"];
                    
                    long deviceId = (long)reader["deviceId"];
                    long startOffset = (long)reader["startoffset"];
                    long endOffset = (long)reader["endoffset"];
                    long state = 0;
                    if (!reader["state"].Equals(DBNull.Value))
                        state = (long)reader["state"];
                    // Offsets are narrowed to int, which EntitySection and all offset arithmetic
                    // in this class use.
                    EntitySection ese = new EntitySection((int)startOffset, (int)endOffset);
                    ese.dbID = valId;
                    ese.state = (int)state;
                    list.Add(ese);
                }
            }
            return list;
        }
        /// <summary>
        /// Appends a not-yet-downloaded section to both the in-memory list and the table, storing
        /// the row id in the element so UpdateSection and DeleteSection can target the same row.
        /// Exceptions are logged at level 5 and not rethrown.
        /// </summary>
        private void InsertSection(int startoffset, int endoffset)
        {
            if (connection == null)
                return;
            try
            {
                EntitySection ese = null;
                // 更新 mem DB
                if (qEntitySectionCollection != null)
                {
                    ese = new EntitySection(startoffset, endoffset);
                    qEntitySectionCollection.Add(ese);
                }
                // 更新 sq DB
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    command.CommandText = "INSERT INTO sections (deviceId, startoffset, endoffset, state) VALUES (@deviceId, @startoffset, @endoffset, @state)";
                    command.Parameters.AddWithValue("@deviceId", dvId);
                    command.Parameters.AddWithValue("@startoffset", startoffset);
                    command.Parameters.AddWithValue("@endoffset", endoffset);
                    command.Parameters.AddWithValue("@state", 0);
                    command.ExecuteNonQuery();
                    // LastInsertRowId is per connection, so it is read right after this insert,
                    // before any other statement.
                    ese.dbID = connection.LastInsertRowId;
                }
                Log(string.Format("InsertSection startoffset={0} endoffset={1}", startoffset, endoffset));
            }
            catch (Exception e)
            {
                _Util.Log(string.Format("{0} {1}", e.Message, e.StackTrace), 5);
            }
        }

        /// <summary>
        /// Persists the online offset together with the current overlayCnt, then copies both into
        /// the dbOnlineOffset and dbOverlayCnt mirrors. After this, afterFetchedCount sees no
        /// overlay difference. The mirrors change only if the UPDATE did not throw.
        /// </summary>
        public void UpdateDeviceOnlineOffset(int cnt)
        {
            if (connection == null)
                return;
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    command.CommandText = "UPDATE devices SET onlineOffset = @onlineOffset, overlayCnt = @overlayCnt WHERE id = @deviceId";
                    command.Parameters.AddWithValue("@onlineOffset", cnt);
                    command.Parameters.AddWithValue("@deviceId", dvId);
                    command.Parameters.AddWithValue("@overlayCnt", overlayCnt);
                    command.ExecuteNonQuery();
                }
                dbOverlayCnt = overlayCnt;
                dbOnlineOffset = cnt;
            }
            catch (Exception e)
            {
                _Util.Log(string.Format("{0} {1}", e.Message, e.StackTrace), 5);
            }
        }

        /// <summary>
        /// Writes only when the value changes. It sets both this.overlayCnt and dbOverlayCnt, so
        /// the overlay shift in afterFetchedCount becomes zero. The parameter has the same name as
        /// the field, hence this.overlayCnt.
        /// </summary>
        public void UpdateDeviceOverlayCnt(int overlayCnt)
        {
            if (connection == null)
                return;
            try
            {
                if (overlayCnt != this.overlayCnt)
                {
                    this.overlayCnt = overlayCnt;

                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        command.CommandText = "UPDATE devices SET overlayCnt = @overlayCnt WHERE id = @deviceId";
                        command.Parameters.AddWithValue("@deviceId", dvId);
                        command.Parameters.AddWithValue("@overlayCnt", overlayCnt);
                        command.ExecuteNonQuery();
                    }
                    dbOverlayCnt = overlayCnt;
                }
            }
            catch (Exception e)
            {
                _Util.Log(string.Format("{0} {1}", e.Message, e.StackTrace), 5);
            }
        }
        /// <summary>
        /// Writes the section's offsets and state to its row, matched by row id and this device's
        /// id together.
        /// </summary>
        public void UpdateSection(EntitySection section)
        {
            if (connection == null)
                return;
            try { 
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                command.CommandText = "UPDATE sections SET startoffset = @startoffset, endoffset = @endoffset, state = @state  WHERE id = @sectionId and deviceId = @deviceId";
                command.Parameters.AddWithValue("@startoffset", section.startoffset);
                command.Parameters.AddWithValue("@endoffset", section.endoffset);
                command.Parameters.AddWithValue("@sectionId", section.dbID);
                command.Parameters.AddWithValue("@deviceId", dvId);
                command.Parameters.AddWithValue("@state", section.state);
                command.ExecuteNonQuery();
            }
            }
            catch (Exception e)
            {
                _Util.Log(string.Format("{0} {1}", e.Message, e.StackTrace), 5);
            }
        }
        /// <summary>
        /// Deletes by row id alone, so a section whose dbID was never set matches no row.
        /// </summary>
        public void DeleteSection(EntitySection section)
        {
            if (connection == null)
                return;
            try { 
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                command.CommandText = "DELETE FROM sections WHERE id = @sectionId";
                command.Parameters.AddWithValue("@sectionId", section.dbID);
                command.ExecuteNonQuery();
            }
            }
            catch (Exception e)
            {
                _Util.Log(string.Format("{0} {1}", e.Message, e.StackTrace), 5);
            }
        }

        /// <summary>
        /// Set by setPenReady(true); cleared when the idle timer starts and when a range download
        /// starts. IsBusy and updateOffset read it, and onReceivedRaw restarts the idle timer only
        /// while it is false.
        /// </summary>
        public bool isStable = false;

        /// <summary>
        /// Set by afterFetchedCount; the 10-second timer asks for the count only while it is false.
        /// </summary>
        public bool isInitialCountReceived = false;

        public List<bool> bools = new List<bool>();


        /// <summary>
        /// Replaces the in-memory list with the given one, then deletes and re-inserts all of this
        /// device's rows in one transaction. The new row ids are stored back into the elements. A
        /// commit also resets onlineOffset to 0; a failure rolls back the table, but the in-memory
        /// list stays replaced.
        /// </summary>
        private void ReplaceSections(EntitySectionCollection mEntitySectionCollection)
        {
            if (connection == null)
                return;
            try
            {
                qEntitySectionCollection = mEntitySectionCollection;
                // A transaction makes the delete and the inserts all-or-nothing for the table.
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        using (SQLiteCommand deleteCommand = new SQLiteCommand(connection))
                        {
                            deleteCommand.CommandText = "DELETE FROM sections WHERE deviceId = @deviceId;";
                            deleteCommand.Parameters.AddWithValue("@deviceId", dvId);
                            deleteCommand.ExecuteNonQuery();
                        }
                        if (mEntitySectionCollection.Count > 0)
                        {
                            using (SQLiteCommand command = new SQLiteCommand(connection))
                            {
                                // No state is given, so these rows store NULL, which querySections
                                // reads as 0 (not yet downloaded).
                                command.CommandText = "INSERT INTO sections (deviceId, startOffset, endOffset) VALUES (@deviceId, @startOffset, @endOffset);";
                                command.Parameters.AddWithValue("@deviceId", dvId);
                                command.Parameters.Add("@startOffset", System.Data.DbType.Int32);
                                command.Parameters.Add("@endOffset", System.Data.DbType.Int32);

                                // One command is reused; only the two offset parameters are
                                // rebound for each section.
                                foreach (var Section in mEntitySectionCollection)
                                {
                                    command.Parameters["@startOffset"].Value = Section.startoffset;
                                    command.Parameters["@endOffset"].Value = Section.endoffset;

                                    command.ExecuteNonQuery();
                                    Section.dbID = connection.LastInsertRowId;
                                }
                            }
                        }
                        transaction.Commit();
                        // Runs only after a successful commit, so the rollback path leaves
                        // onlineOffset unchanged.
                        UpdateDeviceOnlineOffset(0);
                    }
                    catch (Exception e)
                    {
                        transaction.Rollback();
                        Log(e.Message + " " + e.StackTrace);
                    }
                }
            }
            catch (Exception e)
            {
                _Util.Log(string.Format("{0} {1}", e.Message, e.StackTrace), 5);
            }
        }

        /// <summary>
        /// Handler for AppDomain unhandled exceptions: logs the stack trace, then the message, at
        /// level 2 and flushes the log.
        /// </summary>
        public static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            _Util.Log((e.ExceptionObject as Exception).StackTrace, 2);
            _Util.Log((e.ExceptionObject as Exception).Message, 2);
            _Util.Flush();
        }

        /// <summary>
        /// WIFI routes writes through NetCoreServerImpl; BLE gets the queued count and storage-size
        /// requests when a session starts.
        /// </summary>
        public enum DEVICE_TYPE
        {
            WIFI,
            BLE
        }
        public DEVICE_TYPE devType = DEVICE_TYPE.BLE;

        /// <summary>
        /// Chooses how afterFetchedCount builds sections; see offlineType.
        /// </summary>
        public enum PEN_OFFLINE_STORETYPE
        {
            PenOfflineModeAll,
            PenOfflineModeOfflineOnly
        }

        /// <summary>
        /// Factory that fills the type, MAC, updater, an empty WiFi session id and a weak reference
        /// to the pen controller; nothing is opened or started.
        /// </summary>
        public static BLEDevice ByMac(ulong mac, DataUpdater dataUpdater, PenCtrl mPenCtrl, DEVICE_TYPE devType)
        {
            BLEDevice dev = new BLEDevice();
            dev.devType = devType;
            dev.longmac = mac;

            dev.state = 0;
            dev.dataUpdater = dataUpdater;

            
            dev.wifiSessionId = "";
            dev.weakPenCtrl = new WeakReference<PenCtrl>(mPenCtrl);
            return dev;
        }
        /// <summary>
        /// Under lckUpdate. State 1 resets sync positions, arms the count fallback timer and
        /// rotates the packet log. State 2 closes the log, clears overlayCnt, disposes both timers,
        /// closes writers and the database, and cancels the token. Both then reset the shared
        /// session flags. For state 1, WiFi without SyncAfterConnect is marked ready at once, and
        /// BLE starts its first queued request.
        /// </summary>
        public void setState(int state)
        {
            
            lock (lckUpdate)
            {
                if (state == 1) {

                    // Resetting prev_conn_data_pos to 0 makes the next afterFetchedCount run its
                    // first-count cleanup.
                    if (weakPenCtrl.TryGetTarget(out var penCtrl))
                    {
                        prev_conn_data_pos = 0;
                        setOfflineSyncState(0);
                    }
                    
                    // Armed before this.state is set to 1, but its callback fires 10 seconds later
                    // and checks state then.
                    StartTimerDemandCnt();

                    if (_Util.LOG_ENABLE)
                    {
                        try
                        {
                            if (pktStreamWriter != null)
                            {
                                pktStreamWriter.Close();
                                pktStreamWriter = null;
                                // The previous log is renamed with a 12-digit hex MAC prefix; for
                                // example, longmac 0x1A gives "00000000001A_" plus the old name.
                                File.Move($"logs\\" + pktStreamWriterName, $"logs\\" + longmac.ToString("X12") + "_" + pktStreamWriterName);
                            }
                        }
                        catch (Exception e) { }
                        // The name is "pktsdk", five random characters and MMddhhmmssfff; hh is
                        // the 12-hour clock, so the random part separates files created close
                        // together.
                        pktStreamWriterName = $"pktsdk{_Util.RandomString(5)}{DateTime.Now.ToString("MMddhhmmssfff")}.txt";
                        try
                        {
                            pktStreamWriter = new StreamWriter($"logs\\" + pktStreamWriterName, false);
                        }
                        catch (IOException e)
                        {
                            try
                            {
                                // A single retry with a fresh random name; a second failure leaves
                                // pktStreamWriter null, and onReceivedRawPacket then skips
                                // logging.
                                pktStreamWriterName = $"pktsdk{_Util.RandomString(5)}{DateTime.Now.ToString("MMddhhmmssfff")}.txt";
                                pktStreamWriter = new StreamWriter($"logs\\" + pktStreamWriterName, false);
                            }
                            catch (Exception e1) { }
                        }
                        
                    }
                }
                else if(state == 2)
                {
                    // Same close-and-rename as in state 1, but no new log is opened.
                    if (_Util.LOG_ENABLE)
                    {
                        try
                        {
                            if (pktStreamWriter != null)
                            {
                                pktStreamWriter.Close();
                                pktStreamWriter = null;
                                File.Move($"logs\\" + pktStreamWriterName, $"logs\\" + longmac.ToString("X12") + "_" + pktStreamWriterName);
                            }
                        }
                        catch (Exception e) { }
                    }

                    // overlayCnt returns to 0 on disconnect; dbOverlayCnt keeps the persisted
                    // value for the next comparison.
                    overlayCnt = 0;
                    flag_Notify_Connect = 0;
                    try
                    {
                        // Disposing and nulling the idle timer also makes any pending onPenFree
                        // callback return early.
                        if (timer != null)
                            timer.Dispose();
                        timer = null;

                        if (timerDemandCnt != null)
                            timerDemandCnt.Dispose();
                        timerDemandCnt = null;

                        // lstSyncIdx goes back to -1 so the next session scans sections from the
                        // start.
                        lstSyncIdx = -1;
                        if (onlineStreamWriter != null)
                            onlineStreamWriter.Close();
                        if (offlineStreamWriter != null)
                            offlineStreamWriter.Close();
                    }
                    catch (Exception e) { }
                    // closeDB closes the connection and the writers again under lckClose;
                    // afterFetchedCount reopens the connection on the next session.
                    closeDB();
                    cancellationToken.Cancel();
                }
                // Set for both states; with SyncAfterConnect, value 1 makes the next
                // afterFetchedCount take the first-initialisation branch.
                whenConnectJobDone = 1;
                evtDic.Clear();
                firmwareVer = "";
                ssid = "";
                isStable = false;
                countdot_before_sync = 0;
                isInitialCountReceived = false;
                curOfflineSection = null;
                // Re-arms the one-shot notification in postTaskAfterOffline.
                bNotifyOfflineTaskDone = true;

                this.state = state;
                // Runs after this.state is updated, for either state.
                mRecordManager?.resetDownloadCache();
                // WiFi without SyncAfterConnect skips offline reconciliation and becomes ready
                // immediately.
                if (state == 1 && !_Util.SyncAfterConnect && devType == DEVICE_TYPE.WIFI)
                {
                    setPenReady(true);
                }
                else if(state == 1 && devType == DEVICE_TYPE.BLE)
                {
                    if (weakPenCtrl.TryGetTarget(out var penCtrl))
                    {
                        // 清空指令队列
                        phaseConnect = BleCmd.InternalConnectStatus.InternalConnectStatusBLEConnectBeforeInfo;
                        // Drops commands left from an earlier session before queuing the count and
                        // storage-size requests.
                        commandQueue.Clear();
                        commandQueue.Enqueue(() => {
                            penCtrl.AFAP_GetDotsCount(_Util.LongMac2String(longmac));
                        });
                        commandQueue.Enqueue(() => {
                            penCtrl._AFAP_GetStorageSize(_Util.LongMac2String(longmac));
                        });

                        // 开始执行命令
                        var nextCommand = commandQueue.Dequeue();
                        // Only the count request runs here; the storage-size request stays in
                        // commandQueue for the next dequeue.
                        nextCommand();
                    }
                }
                _Util.Log(string.Format("{0} setState={1}", Util.LongMac2String(longmac), state), 3);
            }
            
        }

        /// <summary>
        /// Per-session raw packet log, opened in setState(1) only when logging is enabled.
        /// </summary>
        public StreamWriter pktStreamWriter = null;
        public string pktStreamWriterName = "";
        /// <summary>
        /// Writes one line per packet with a millisecond timestamp, the hex MAC and the packet
        /// bytes as text; write errors are swallowed.
        /// </summary>
        public void onReceivedRawPacket(byte[] rawPkt)
        {
            if (pktStreamWriter != null && _Util.LOG_ENABLE)
            {

                try { 
                string outputString = $"{DateTime.Now.ToString("MMdd HH:mm:ss:fff")} {longmac.ToString("X12")} {_Util.ByteArrayToString(rawPkt)}";
                    pktStreamWriter.WriteLine(outputString);
                }
                catch (Exception e) { }
            }
        }
        /// <summary>
        /// Appends the dot's bytes to the online binary writer when one is open; errors are
        /// swallowed.
        /// </summary>
        public void onCreateOnlineData(ref BribeDor.Public.EvtStruct.AFEDot_ objstruct)
        {
            try { 
            if (onlineBinaryStreamWriter != null)
            {
                byte[] data = objstruct.toBytes();
                onlineBinaryStreamWriter.Write(data, 0, data.Length);
            }
            }
            catch (Exception e) { }
        }

        /// <summary>
        /// Handles one batch of a range download. notifyreadedCnt and notifytotalCnt report overall
        /// progress. The current section's start advances and is persisted, and on completion the
        /// next non-empty section is requested. It returns true only when no section list is
        /// loaded, otherwise false.
        /// </summary>
        public bool onCreateOfflineData(ref BribeDor.Public.EvtStruct.AFEGetDots_ objstruct, ref int notifyreadCnt, ref int notifyreadedCnt, ref int notifytotalCnt)
        {
            try { 
            if (offlineBinaryStreamWriter != null)
            {
                byte[] data = objstruct.toBytes();
                offlineBinaryStreamWriter?.Write(data, 0, data.Length);
            }
            }
            catch (Exception e) { }
            Log(string.Format("onCreateOfflineData {0}", objstruct.toString()));
            // With no section list there is nothing to advance, so the batch is only logged.
            if (qEntitySectionCollection == null)
            {
                _Util.Log(string.Format("{0} {1}", _Util.LongMac2String(longmac), string.Format("section null but received pkt? {0}", objstruct.toString()),3), 2);
                return true;
            }

            // 離線模式為下載的話, 除了更新 section 外,還要下載資料 
            if (modeSyncOffline == 2) // Download
            {
                // QRange請求
                int totalCnt = objstruct.totalCnt;
                // readedcnt and totalCnt count within the current section; the section is finished
                // when they are equal.
                int readedCnt = objstruct.readedcnt;
                // For example, with 500 dots from finished sections and readedcnt 120, progress is
                // 620. If totalCnt is 300 and readedcnt reaches 300, cntDoneDotsAfterSection
                // becomes 800.
                notifyreadedCnt = cntDoneDotsAfterSection + readedCnt;
                if (totalCnt == readedCnt)
                    cntDoneDotsAfterSection += readedCnt;
                // Total from afterFetchedCount's sum over all sections at the last dot count.
                notifytotalCnt = totalOfflineDotCnt;

                if (curOfflineSection != null)
                {
                    if (readedCnt == totalCnt)
                    {
                        // A finished section collapses to empty (start equals end), so later scans
                        // skip it.
                        curOfflineSection.startoffset = curOfflineSection.endoffset;
                    }
                    else
                    {
                        // Skipped dots still occupy offsets; for example, start 1000 with dotCnt
                        // 40 and skipCnt 2 moves to 1042.
                        curOfflineSection.startoffset += objstruct.dotCnt + objstruct.skipCnt;
                    }
                    Log(string.Format("updateSection {0} {1} {2} {3}",
                    curOfflineSection.dbID, curOfflineSection.startoffset, curOfflineSection.endoffset, objstruct.skipCnt));
                    // Persisting after every batch lets a reconnect resume from the advanced start
                    // instead of the section's original start.
                    UpdateSection(curOfflineSection);

                    // 同步後才更新online offset, 這樣可以避免同步的時候, 我又畫更多dots, 而把本來準備要同步的section刪除了的問題.
                    UpdateDeviceOnlineOffset(curOfflineSection.startoffset);
                }

                // 一段沒有資料時也會完成
                if (readedCnt == totalCnt)
                {
                    // Marking it finished (2) lets the syncNext calls below start another section.
                    if(curOfflineSection != null)
                    {
                        curOfflineSection.state = 2;
                    }
                    
                    // Scans from the section after the last one started and skips empty ones;
                    // lstSyncIdx records the one that started.
                    int i;
                    for (i = lstSyncIdx + 1; i < qEntitySectionCollection.Count; i++)
                    {
                        if (qEntitySectionCollection[i].endoffset > qEntitySectionCollection[i].startoffset)
                        {
                            bool b = syncNext(qEntitySectionCollection[i]);
                            if(b)
                            {
                                lstSyncIdx = i;
                                break;
                            }
                        }
                    }
                    // The scan reached the end without starting a section, so the pass is over:
                    // progress is zeroed and the pen is asked for its dot count again.
                    if (i >= qEntitySectionCollection.Count)
                    {
                        // 所有section都同步結束.
                        if (weakPenCtrl.TryGetTarget(out var penCtrl))
                        {
                            cntDoneDotsAfterSection = 0;
                            penCtrl.AFAP_GetDotsCount(Util.LongMac2String(longmac));
                        }
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Notification flags. bNotifyOfflineTaskDone is the one-shot gate of postTaskAfterOffline,
        /// re-armed by setState. bSupportRealtimeDotOnOff chooses what setPenReady does.
        /// </summary>
        internal bool bFWNotify = false;
        internal bool bSSIDNotify = false;
        internal bool bStorageSizeNotify = false;
        internal bool bStandbytimeNotify = false;
        internal bool bNotifyOfflineTaskDone = true;
        internal bool bRealtimeNotify = false;
        internal bool bSupportRealtimeDotOnOff = true;

        /// <summary>
        /// Set when the idle timer fires in onPenFree; Start clears it.
        /// </summary>
        public bool isFree = false;
        /// <summary>
        /// Idle detector: Start creates it and each raw packet pushes it back 300 ms, so onPenFree
        /// runs after 300 ms with no data.
        /// </summary>
        Timer timer = null;

        Timer timerDemandCnt = null;

        /// <summary>
        /// Ten seconds after being armed, asks for the dot count if the session is still in state 1
        /// and no count has arrived. The finally block disposes the timer after its first tick, so
        /// each created timer fires at most once. If a timer already exists, its due time is pushed
        /// back to 10 seconds.
        /// </summary>
        public void StartTimerDemandCnt()
        {
            // 延遲10秒檢查是否獲得筆底檔數通知
            if (timerDemandCnt == null)
            {
                // 創建 Timer 對象
                timerDemandCnt = new Timer(_ =>
                {
                    try
                    {
                        // Reads state and isInitialCountReceived without lckUpdate, on a
                        // thread-pool thread.
                        if (state == 1 && !isInitialCountReceived)
                        {
                            Log("demand cnt manually");
                            if (weakPenCtrl.TryGetTarget(out var penCtrl))
                            {
                                penCtrl.AFAP_GetDotsCount(Util.LongMac2String(longmac));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log(e.Message);
                    }
                    finally
                    {
                        if (timerDemandCnt != null)
                        {
                            timerDemandCnt.Dispose();
                            timerDemandCnt = null;
                        }
                    }
                });
            }
            // Period and due time are both 10 s, but the callback disposes the timer, so only the
            // first tick matters.
            timerDemandCnt?.Change(TimeSpan.FromMilliseconds(10000), TimeSpan.FromMilliseconds(10000));
        }
        /// <summary>
        /// Creates and arms the idle timer only when none exists, clearing isStable and isFree
        /// first.
        /// </summary>
        public void Start()
        {
            if (timer == null)
            {
                isStable = false;
                isFree = false;
                // 創建 Timer 對象
                timer = new Timer(_ => onPenFree());
                // Change starts the countdown; a Timer built with only a callback does not fire
                // until Change is called.
                restartTimer();  // 開始計時
            }
        }
        
        /// <summary>
        /// Runs 300 ms after the last raw packet: marks the pen free, asks for its dot count and
        /// disposes the timer, so it acts once per Start.
        /// </summary>
        private void onPenFree()
        {
            // A tick can still arrive after setState(2) nulls the timer; this check makes it do
            // nothing.
            if (timer == null)
                return;
            isFree = true;
            if (weakPenCtrl.TryGetTarget(out var penCtrl))
            {
                penCtrl.AFAP_GetDotsCount(Util.LongMac2String(longmac));
            }
            timer?.Dispose();
            timer = null;
        }
        private void restartTimer()
        {
            // Restarts the 300 ms countdown; the period is irrelevant because onPenFree disposes
            // the timer.
            timer?.Change(TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(300));
        }
        public void pushtask()
        {
            
        }
        /// <summary>
        /// Only WiFi devices are written here, via the session id; for BLE this does nothing.
        /// </summary>
        public void writeToPen(byte[] data, int len)
        {
            if(devType == DEVICE_TYPE.WIFI) { 
                NetCoreServerImpl.Instance.writeToPen(longmac, wifiSessionId, data, len);
            }
        }
        /// <summary>
        /// The data is not inspected; any raw packet while not stable pushes the idle deadline 300
        /// ms further.
        /// </summary>
        public void onReceivedRaw(byte[] data)
        {
            if (!isStable && timer != null)
                restartTimer();
        }

        /// <summary>
        /// Reconciles stored sections with the pen's dot count. Stale sections are dropped and
        /// shifted by the overlay difference, a range is added per offlineType, and the offline
        /// total is summed. With SyncAfterConnect it then starts, continues or finishes the sync.
        /// It does nothing outside state 1 and returns early while a section is downloading.
        /// </summary>
        public void afterFetchedCount(int cnt)
        {
            lock (lckUpdate)
            {
                if (state != 1)
                    return;
                if (connection == null)
                {
                    DateTime t = DateTime.Now;
                    // The connection opens on the first count of a session, since setState(2)
                    // closes it.
                    openDB();
                    DateTime t1 = DateTime.Now;
                    TimeSpan ts = t1 - t;
                    Log(string.Format("openDB1 {0}", ts.TotalMilliseconds));
                }
                isInitialCountReceived = true;
                bool firstTime = false;
                // The first count of a session fixes both positions; firstTime enables the cleanup
                // below.
                if (prev_conn_data_pos == 0)
                {
                    prev_conn_data_pos = cnt;
                    prev_fetch_data_pos = cnt;
                    firstTime = true;
                }
                // A section in state 1 is mid-download, so its list and offsets are left as they
                // are.
                if (curOfflineSection != null && curOfflineSection.state == 1)
                    return; // 下載中的話保持狀態即可
                qEntitySectionCollection = querySections();
                if (qEntitySectionCollection == null)
                    return;
                if (qEntitySectionCollection.Count > 0) {
                    var e = qEntitySectionCollection[qEntitySectionCollection.Count - 1];
                    Log(string.Format("querySections lid: {0}, startoffset: {1}, endoffset: {2}", e.dbID, e.startoffset, e.endoffset));
                }
                // Sections starting at or past the reported count are dropped; for example, with
                // cnt 500 a section [600, 800) goes.
                qEntitySectionCollection.RemoveAll(entity => {
                    if (entity.startoffset >= cnt)
                    {
                        return true;
                    }
                    return false;
                });
                for (var i = 0; i < qEntitySectionCollection.Count; i++)
                {
                    var ese = qEntitySectionCollection[i];
                    // Shifts only in memory; for example, overlayCnt 30 and dbOverlayCnt 10 move
                    // [100, 250) to [80, 230).
                    if (overlayCnt > dbOverlayCnt)
                    {
                        ese.startoffset -= (overlayCnt - dbOverlayCnt);
                        ese.endoffset -= (overlayCnt - dbOverlayCnt);
                    }
                }
                // 写入启用后第一次连结线且数据序号为0且有切割过部分记录, 需要将本地存储的数据清空
                if (firstTime && qEntitySectionCollection.Count > 0)
                {

                    // On the first count, all sections before the last are folded into the last
                    // one. chkDif sums start - end over them (minus their total length), and the
                    // last section's start moves back by that much. For example, [0,100),
                    // [200,300), [400,450) gives chkDif -200, the last section becomes [200,450)
                    // and chkDif2 is -250.
                    int chkDif = 0;
                    int chkDif2 = 0;
                    for (var ie = 0; ie < qEntitySectionCollection.Count - 1; ie++)
                    {
                        var ese = qEntitySectionCollection[ie];
                        chkDif += ese.startoffset - ese.endoffset;
                    }
                    if (chkDif < 0)
                    {
                        //计算共开头偏移量
                        qEntitySectionCollection[qEntitySectionCollection.Count - 1].startoffset += chkDif;
                        chkDif2 = qEntitySectionCollection[qEntitySectionCollection.Count - 1].startoffset - qEntitySectionCollection[qEntitySectionCollection.Count - 1].endoffset;
                    }
                    Log(string.Format("cnt dif={0} ldif={1}", chkDif, chkDif2));

                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            // Removes the rows of every section except the last.
                            for (var ie = 0; ie < qEntitySectionCollection.Count - 1; ie++)
                            {
                                var ese = qEntitySectionCollection[ie];
                                DeleteSection(ese);
                            }
                            // The list keeps only the last section. If chkDif2 is negative, its
                            // moved start is persisted. Otherwise it is deleted when empty or
                            // reversed, as with a single section and no adjustment.
                            if (qEntitySectionCollection.Count > 1)
                                qEntitySectionCollection.RemoveRange(0, qEntitySectionCollection.Count - 1);
                            if (chkDif2 < 0)
                            {
                                // 只有改开始位移
                                UpdateSection(qEntitySectionCollection[qEntitySectionCollection.Count - 1]);
                            }
                            else
                            {
                                if (qEntitySectionCollection[qEntitySectionCollection.Count - 1].startoffset >= qEntitySectionCollection[qEntitySectionCollection.Count - 1].endoffset)
                                {
                                    DeleteSection(qEntitySectionCollection[qEntitySectionCollection.Count - 1]);
                                    qEntitySectionCollection.RemoveAt(qEntitySectionCollection.Count - 1);
                                }
                            }

                            // DeleteSection and UpdateSection catch their own errors, so the
                            // rollback covers only exceptions raised in this block itself.
                            transaction.Commit();
                        }
                        catch (Exception e)
                        {
                            transaction.Rollback();
                            Log(e.Message + " " + e.StackTrace);
                        }
                    }
                    if (qEntitySectionCollection.Count > 0)
                    {
                        var e = qEntitySectionCollection[qEntitySectionCollection.Count - 1];
                        Log(string.Format("id: {0}, startoffset: {1}, endoffset: {2}", e.dbID, e.startoffset, e.endoffset));
                    }
                }
                Log(string.Format("afterFetchedCount={0} overlay={1}", cnt, overlayCnt));
                Log(string.Format("dbOnlineOffset={0} prev_conn_data_pos={1} countdot_before_sync={2} cntDoneDots={3}", dbOnlineOffset, prev_conn_data_pos, countdot_before_sync, cntDoneDotsAfterSection));
                // OfflineOnly always ends with a single [0, cnt) section, and ReplaceSections
                // resets onlineOffset to 0.
                if (offlineType == PEN_OFFLINE_STORETYPE.PenOfflineModeOfflineOnly)
                {
                    EntitySectionCollection esc = new EntitySectionCollection();
                    esc.Add(new EntitySection(0, cnt));
                    ReplaceSections(esc);
                }
                else
                {
                    // New dots beyond the stored offset: a section is added up to cnt, starting
                    // from the end of the last kept section or, if none, from the overlay-adjusted
                    // stored offset. For example, dbOnlineOffset 300, overlay difference 20 and no
                    // sections gives [280, 500) for cnt 500.
                    if (cnt > dbOnlineOffset)
                    {
                        // 無論是連線前所點的點還是連線後所點的點, 都是連續的, 差別只在dbOnlineOffset開始的位置
                        int off = dbOnlineOffset - (overlayCnt - dbOverlayCnt);
                        // Floors the adjusted offset at 0; both branches below recompute off
                        // anyway.
                        if (off < 0) off = 0;
                        if (qEntitySectionCollection.Count == 0)
                        {
                            off = Math.Max(0, dbOnlineOffset - (overlayCnt - dbOverlayCnt));
                        }
                        else
                        {
                            off = qEntitySectionCollection[qEntitySectionCollection.Count - 1].endoffset;
                        }
                        InsertSection(off, cnt);
                    }
                    else
                    {
                        // A count of 0 clears every section, and with nothing to sync the connect
                        // job is marked done.
                        if (cnt == 0)
                        {
                            ReplaceSections(new EntitySectionCollection());
                            whenConnectJobDone = 2;
                        }
                        else if (cnt == dbOnlineOffset)
                        {
                            // The count is unchanged, but if the overlay counter grew, the last
                            // overlayCnt - dbOverlayCnt dots are added as a section; for example,
                            // offset 300 with growth 20 adds [280, 300).
                            if (dbOverlayCnt < overlayCnt)
                            {
                                int off = dbOnlineOffset - (overlayCnt - dbOverlayCnt);
                                if (off < 0) off = 0;
                                InsertSection(off, cnt);
                            }
                            // With no sections left there is nothing to sync, so the connect job
                            // is marked done.
                            if (qEntitySectionCollection.Count == 0)
                                whenConnectJobDone = 2;
                        }
                        else
                        {
                            // The count fell below the stored offset. If the overlay counter also
                            // shrank, the stored offset is unusable, so everything is reset to one
                            // [0, cnt) section.
                            if (dbOverlayCnt > overlayCnt)
                            {
                                // overlayCnt異動, 不能用dbOnlineOffset, 改重設
                                ReplaceSections(new EntitySectionCollection());
                                InsertSection(0, cnt);
                            }
                            else
                            {
                                // Otherwise the section starts at the overlay-adjusted stored
                                // offset, floored at 0.
                                int off = dbOnlineOffset - (overlayCnt - dbOverlayCnt);
                                if (off < 0) off = 0;
                                InsertSection(off, cnt);
                            }
                        }
                    }
                }
                countdot_before_sync = 0;
                Log("(int)getOfflineAvailableCnt()=" + ((int)getOfflineAvailableCnt()).ToString());
                // The total counts end - start for every section; unlike getOfflineAvailableCnt,
                // it does not skip sections whose end is not past their start.
                totalOfflineDotCnt = 0;
                foreach (EntitySection section in qEntitySectionCollection)
                {
                    totalOfflineDotCnt += section.endoffset - section.startoffset;
                }
                // Without SyncAfterConnect, a dot count never starts a download here.
                if (_Util.SyncAfterConnect)
                {
                    // 啟動後第一次初始化
                    if (whenConnectJobDone == 1)
                    {
                        // First count after setState: with no sections, only the idle timer
                        // starts. Otherwise a download is requested, and the idle timer starts if
                        // that request fails.
                        whenConnectJobDone = 2;
                        if (qEntitySectionCollection.Count == 0)
                        {
                            Start();
                        }
                        else {
                            int ret = requestAllOfflineData();
                            if (ret != 0)
                                Start();
                        }
                    }
                    else if (whenConnectJobDone == 2 && qEntitySectionCollection.Count > 0)
                    {
                        // Later counts continue from the section after lstSyncIdx; if none starts,
                        // the pen is ready.
                        bool b = false;
                        for (var i = lstSyncIdx + 1; i < qEntitySectionCollection.Count; i++)
                        {
                            if (qEntitySectionCollection[i].endoffset > qEntitySectionCollection[i].startoffset)
                            {
                                b = syncNext(qEntitySectionCollection[i]);
                                if (b)
                                {
                                    lstSyncIdx = i;
                                    b = true;
                                    break;
                                }
                            }
                        }
                        if (!b)
                        {
                            setPenReady(true);
                        }

                    }
                    else
                    {
                        // Reached when the connect job is done and no sections remain, or
                        // whenConnectJobDone is 0.
                        setPenReady(true);
                    }
                }
                // Skipped by the early returns above, so it only records counts that were fully
                // processed.
                prev_fetch_data_pos = cnt;
            }
        }

        /// <summary>
        /// Runs at most once per session, because setState re-arms the flag. WiFi devices also
        /// re-request storage size before the pen controller is told the offline task is ready.
        /// </summary>
        public void postTaskAfterOffline()
        {
            if (bNotifyOfflineTaskDone)
            {
                bNotifyOfflineTaskDone = false;
                if (weakPenCtrl.TryGetTarget(out var penCtrl))
                {
                    if(devType == DEVICE_TYPE.WIFI)
                        penCtrl._AFAP_GetStorageSize(Util.LongMac2String(longmac)); // 同步完後要重新取得可下載點數, 不然筆因為還是舊的所以會在初始化中等很久

                    penCtrl._AFAP_OfflineTaskReady(Util.LongMac2String(longmac));
                }
            }
        }
        /// <summary>
        /// Passing true clears the sync state, marks the pen stable, and then either enables
        /// real-time dot notifications or posts the offline-done notice, depending on
        /// bSupportRealtimeDotOnOff. Passing false does nothing.
        /// </summary>
        public void setPenReady(bool b)
        {
            if (b)
            {
                setOfflineSyncState(0);
                isStable = true;
                // 打開筆的online通知
                if (bSupportRealtimeDotOnOff)
                {
                    if (weakPenCtrl.TryGetTarget(out var penCtrl))
                    {
                        penCtrl._AFAP_SetPenEnableRealtimeDotNotify(Util.LongMac2String(longmac), true);
                    }
                }
                else postTaskAfterOffline();
            }
        }


        /// <summary>
        /// Starts downloading one section when no other section is in progress. The section becomes
        /// curOfflineSection, and its range goes to the pen as offset = start, count = end - start;
        /// for example, [200, 450) requests 250 dots from 200. On a 0 return the section and the
        /// sync state become 1.
        /// </summary>
        private bool syncNext(EntitySection section)
        {
            Log(string.Format("syncNext0 {0} {1} {2}", section.startoffset, section.endoffset, dbOverlayCnt));
            
            bool good = false;
            if (curOfflineSection == null || curOfflineSection.state == 2)
            {
                Log(string.Format("syncNext1 {0} {1}", section.startoffset, section.endoffset));
                // The section is taken as current before the request, so it stays current even
                // when the request fails.
                curOfflineSection = section;

                // Without a live controller the method returns false directly.
                if (weakPenCtrl.TryGetTarget(out var penCtrl))
                {
                    uint offset = (uint)section.startoffset;
                    uint cnt = (uint)(section.endoffset - section.startoffset);
                    int ret = penCtrl.AFAP_RequestDotsRange(Util.LongMac2String(longmac), offset, cnt);
                    good = ret == 0;
                }
                else return false;

                if (good)
                {

                    curOfflineSection.state = 1;
                    setOfflineSyncState(1);
                }
            }
            return good;
        }

        /// <summary>
        /// Returns -1 while a download runs. Otherwise it tries only the first section, since the
        /// loop returns in its first pass either way. It returns 0 and sets mode 2 on success, -2
        /// if that request does not start, and -3 with no controller or no sections.
        /// </summary>
        public int requestAllOfflineData()
        {
            if (offlineSyncState == 1)
                return -1;

            if (weakPenCtrl.TryGetTarget(out var penCtrl))
            {
                cntDoneDotsAfterSection = 0;
                for (int i = 0; i < qEntitySectionCollection.Count; i++)
                {
                    bool good = syncNext(qEntitySectionCollection[i]);
                    if (good )
                    {
                        // Clearing isStable makes IsBusy report busy until setPenReady(true) runs.
                        isStable = false;
                        lstSyncIdx = i;
                        modeSyncOffline = 2; // 表示順Q Range Download
                        return 0;// Q指令切開
                    }
                    else
                        return -2;// 不需同步
                }
            }
            // Also reached when the section list is empty, because the loop body never runs.
            return -3;// 未知錯誤
        }

        private void setOfflineSyncState(int state)
        {
            offlineSyncState = state;

            Log(string.Format("offlineSyncState={0}", offlineSyncState));
        }


        /// <summary>
        /// Free only when no range download runs and setPenReady has marked the pen stable; every
        /// busy answer is logged.
        /// </summary>
        public bool IsBusy()
        {
            if (offlineSyncState == 0 && isStable)
                return false;
            Log(string.Format("IsBusy offlineSyncState={0} isStable={1}", offlineSyncState, isStable));
            return true;
        }




        /// <summary>
        /// Sums section lengths, counting only sections whose end is past their start.
        /// </summary>
        public ulong getOfflineAvailableCnt()
        {
            ulong r = 0;
            if (qEntitySectionCollection != null)
            {
                foreach (EntitySection section in qEntitySectionCollection)
                {
                    if(section.endoffset > section.startoffset)
                        r += (ulong)(section.endoffset - section.startoffset);
                }
            }
            return r;
        }

        /// <summary>
        /// Called per online dot. Offset -1 resets everything: overlay, sections, positions and
        /// sync index, then wakes startwait. Any other offset counts the dot. Once stable, type-2
        /// dots persist their offset clamped to storagesize - 1; for example, storagesize 1000 and
        /// offset 1200 store 999 unless 999 is already stored.
        /// </summary>
        public void updateOffset(AFEDot_ objstruct, int offset)
        {
            // check object struct overlay
            if (offset == -1)
            {
                overlayCnt = 0;
                // ReplaceSections with an empty list also resets onlineOffset to 0, which
                // startwait checks.
                ReplaceSections(new EntitySectionCollection());
                prev_fetch_data_pos = 0;
                cntDoneDotsAfterSection = 0;
                lstSyncIdx = -1;
                stopwait();
            }
            else
            {
                countdot_before_sync++;
            }
            if(isStable)
            {
                if(objstruct.type == 2)
                {
                    if (offset != -1)
                    {
                        if (storagesize != -1 && offset > storagesize - 1)
                        {
                            if (dbOnlineOffset != storagesize - 1)
                                UpdateDeviceOnlineOffset(storagesize - 1);
                        }
                        else
                        {
                            UpdateDeviceOnlineOffset(offset);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// During a batch update, asks the pen for its working mode when it reports a change.
        /// </summary>
        public void WorkingModeChanged()
        {
            if (bBatchUpdate)
            {
                PenCtrl.Instance.requestGetWorkingMode(Util.LongMac2String(longmac));
            }
        }

        /// <summary>
        /// During a batch update, any mode other than 4 requests the OTA working mode, and mode 4
        /// sends fwUpdateBytes.
        /// </summary>
        public void WorkingModeReceived(int mode)
        {
            if (bBatchUpdate)
            {
                if (mode != 4)
                {
                    //NORMAL
                    PenCtrl.Instance.requestSetWorkingModeOTA(Util.LongMac2String(longmac));
                }
                else
                    PenCtrl.Instance.sendOTAFile(Util.LongMac2String(longmac), fwUpdateBytes);
            }
        }

        /// <summary>
        /// Set releases one thread already blocked in startwait; the immediate Reset clears the
        /// signal, so a startwait that begins later still waits its full timeout.
        /// </summary>
        public void stopwait()
        {
            stopWaitHandle.Set();
            stopWaitHandle.Reset();
        }

        /// <summary>
        /// Under lckClose, closes the connection and sets it to null, then closes the three
        /// writers. Each group has its own try, so a failure in the first does not skip the second.
        /// </summary>
        public void closeDB()
        {
            lock (lckClose)
            {
                try
                {
                    if (connection != null)
                        connection.Close();
                    connection = null;
                }
                catch (Exception e)
                {
                    Log(e.StackTrace);
                }
                try
                {
                    if (onlineStreamWriter != null)
                        onlineStreamWriter.Close();
                    if (offlineStreamWriter != null)
                        offlineStreamWriter.Close();
                    if (pktStreamWriter != null)
                        pktStreamWriter.Close();
                }
                catch (Exception e)
                {
                    Log(e.StackTrace);
                }
            }
        }
        /// <summary>
        /// Starts the given task only if no earlier one is still running. It returns 0 when started
        /// and -1 when busy. The task must not already be started, because Task.Start throws on a
        /// running task.
        /// </summary>
        public int AsyncRequestDeleteData(Task<int> t1)
        {
            if (taskDeleteData == null || taskDeleteData.IsCompleted)
            {
                taskDeleteData = t1;
                t1.Start();
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// Blocks up to 5000 ms for stopwait, then reports whether the stored online offset is 0,
        /// whether or not the wait timed out.
        /// </summary>
        public bool startwait()
        {
            stopWaitHandle.WaitOne(5000);
            return dbOnlineOffset == 0;
        }

        /// <summary>
        /// Prefixes the MAC string and logs at level 2.
        /// </summary>
        public void Log(string s)
        {
            _Util.Log(string.Format("{0} {1}", _Util.LongMac2String(longmac), s),2);
        }

        /// <summary>
        /// Total dots across sections at the last dot count; reported as notifytotalCnt in
        /// onCreateOfflineData.
        /// </summary>
        private int totalOfflineDotCnt = 0;
        /// <summary>
        /// 0 before any setState, 1 after setState, and 2 once afterFetchedCount has handled the
        /// first count of a session.
        /// </summary>
        int whenConnectJobDone = 0;
        /// <summary>
        /// Pending pen requests for a BLE session; setState clears it and runs the first entry.
        /// </summary>
        public Queue<Action> commandQueue = new Queue<Action>();
    }
}
