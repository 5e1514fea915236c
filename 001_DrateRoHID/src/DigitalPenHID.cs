/*
 * Wraps a native digital-pen library for managed callers: GetInstance builds the single instance
 * from license bytes through loadLicense, and the returned handle is passed to every later native
 * call. Start binds one private callback per pen event, registers these callbacks with the native
 * side and then starts the pen. Each callback turns the native string pointers into managed
 * strings and raises the matching public event. Other public methods forward a pen serial to
 * native queries or settings, and results of the query-type calls come back through events. Stop
 * and the finalizer shut the native side down, and the unLoad flag links them.
 */
using System;
using System.Runtime.InteropServices;

namespace DrateRo.HID
{
    /// <summary>
    /// Status codes that Start returns by casting the native result. Zero is success and every
    /// failure is negative.
    /// </summary>
    public enum ERROR_CODE
    {
        ERROR_OK                                              = 0,
        ERROR_DRATERO_INTER_DLL_NOT_FOUNT          = -1,
        ERROR_DRATERO_LIC_DLL_NOT_FOUND            = -2,
        ERROR_LICENSE_VALIDATION_FAILED                       = -3,
        /// <summary>
        /// Members marked Obsolete are kept so that their numbers still map to a name, but
        /// referring to them in code gives a compiler warning.
        /// </summary>
        [Obsolete("此值已过时")]
        ERROR_SERVICE_START_FAILED                            = -4,
        ERROR_LICENSE_TYPE_NOT_MATCH                          = -5,
        [Obsolete("此值已过时")]
        ERROR_LICENSE_NOT_BEGIN                               = -6,
        [Obsolete("此值已过时")]
        ERROR_LICENSE_EXPIRED                                 = -7,
        /// <summary>
        /// A native result that matches no member still casts to ERROR_CODE, and it shows up as a
        /// bare number.
        /// </summary>
        ERROR_UNKNOWN                                         = -8        
    }
    /// <summary>
    /// Bridges native pen callbacks and commands to managed events and methods. It is built only
    /// through GetInstance, and events fire only after Start has registered the callbacks.
    /// </summary>
    public class DigitalPenHID
    {
        /// <summary>
        /// The native-facing callback signatures use Cdecl to match the DllImport declarations.
        /// Strings arrive as raw IntPtr values and are converted inside the On*Event methods.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenBatteryCapacityEventHandler(ulong time, IntPtr penSerial, int penType, byte capacity);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenBatteryWarningEventHandler(ulong time, IntPtr penSerial, int penType);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate void OnPenConnectEventHandler(ulong time, IntPtr penSerial, int penType);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenCoordinateEventHandler(ulong time, IntPtr penSerial, int penType, IntPtr pageAddress, int coordX, int coordY,
                                                        byte coordForce,/*压感*/ uint offLineDataAllSize, uint offLineDataReceiveSize, int isOffLine, int coordMode);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenDisconnectEventHandler(ulong time, IntPtr penSerial, int penType);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenDownEventHandler(ulong time, IntPtr penSerial, int penType);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenErrorEventHandler(ulong time, IntPtr penSerial, int penType);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenInfoEventHandler(ulong time, IntPtr penSerial, int penType, IntPtr productName,
                                                        IntPtr bluetoothAddr, IntPtr sw, IntPtr hw, UInt16 pid, UInt16 vid);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenMemoryFillLevelEventHandler(ulong time, IntPtr penSerial, int penType, byte fillLevel, uint storedByte);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenNewPageEventHandler(ulong time, IntPtr penSerial, int penType, IntPtr pageAddress);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void OnPenUpEventHandler(ulong time, IntPtr penSerial, int penType);

        /// <summary>
        /// These fields hold the delegates handed to native code. A delegate passed through
        /// P/Invoke is kept alive only while managed code references it, and these fields are that
        /// reference.
        /// </summary>
        private OnPenDisconnectEventHandler _penDisconnectEventHandler;
        private OnPenConnectEventHandler _penConnectEventHandler;
        private OnPenUpEventHandler _penUpEventHandler;
        private OnPenDownEventHandler _penDownEventHandler;
        private OnPenErrorEventHandler _penErrorEventHandler;
        private OnPenCoordinateEventHandler _penCoordinateEventHandler;
        private OnPenNewPageEventHandler _penNewPageEventHandler;
        private OnPenBatteryWarningEventHandler _penBatteryWarningEventHandler;
        private OnPenInfoEventHandler _penInfoEventHandler;
        private OnPenBatteryCapacityEventHandler _penBatteryCapacityEventHandler;
        private OnPenMemoryFillLevelEventHandler _penMemoryFillLevelEventHandler;

        /// <summary>
        /// Set by Stop, and cleared only when Start succeeds. The finalizer reads it to decide
        /// whether stopPen still has to be called.
        /// </summary>
        private bool unLoad;

        /// <summary>
        /// The license bytes after conversion from sbyte. They are stored for the instance's
        /// lifetime and passed to loadLicense.
        /// </summary>
        private byte[] licenseBytes;
        /// <summary>
        /// Native handle returned by loadLicense. Every native wrapper takes it as its first
        /// argument.
        /// </summary>
        private IntPtr digitalPenHIDPtr;
        /// <summary>
        /// Shared instance that GetInstance creates and returns.
        /// </summary>
        private static DigitalPenHID instance;

        /// <summary>
        /// Takes the license bytes and their length and returns the native object handle used by
        /// every other call.
        /// </summary>
        [DllImport("DrateRo.dll", EntryPoint = "loadLicense", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr loadLicense(byte[] dat, int nlen);

        /// <summary>
        /// Takes the handle by reference, so the native side can change the stored handle value.
        /// </summary>
        [DllImport("DrateRo.dll", EntryPoint = "destoryDigitalPenHID", CallingConvention = CallingConvention.Cdecl)]
        private static extern void destoryDigitalPenHID(ref IntPtr p);

        [DllImport("DrateRo.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int startPen(IntPtr digitalPen);

        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void stopPen(IntPtr digitalPen);

        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void setPenConnectEventHandler(IntPtr digitalPen, OnPenConnectEventHandler fun);

        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void setPenDisonnectEventHandler(IntPtr digitalPen, OnPenDisconnectEventHandler fun);

        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void setPenUpEventHandler(IntPtr digitalPen, OnPenUpEventHandler fun);

        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void setPenDownEventHandler(IntPtr digitalPen, OnPenDownEventHandler fun);

        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void setPenCoordinateEventHandler(IntPtr digitalPen, OnPenCoordinateEventHandler fun);

        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void setPenErrorEventHandler(IntPtr digitalPen, OnPenErrorEventHandler fun);

        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void setPenBatteryWarningEventHandler(IntPtr digitalPen, OnPenBatteryWarningEventHandler fun);

        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void setPenInfoEventHandler(IntPtr digitalPen, OnPenInfoEventHandler fun);

        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void setPenNewPageEventHandler(IntPtr digitalPen, OnPenNewPageEventHandler fun);

        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void setPenBatteryCapacityEventHandler(IntPtr digitalPen, OnPenBatteryCapacityEventHandler fun);

        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void setPenMemoryFillLevelEventHandler(IntPtr digitalPen, OnPenMemoryFillLevelEventHandler fun);

        /// <summary>
        /// The EntryPoint differs from the managed name, so renaming this method does not change
        /// which native export it binds to.
        /// </summary>
        [DllImport("DrateRo.dll", EntryPoint = "SetHoverMode", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void setHoverMode(IntPtr digitalPen, bool mode, string serial);

        [DllImport("DrateRo.dll", EntryPoint = "ClearMemoryCache", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void clearMemoryCache(IntPtr digitalPen, string serial);

        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void getMemoryFillLevel(IntPtr digitalPen, string serial);

        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void getBatteryCapacity(IntPtr digitalPen, string serial);

        /// <summary>
        /// The rtc argument is an unmanaged buffer the native side writes into, and GetPenRTC
        /// allocates and reads it.
        /// </summary>
        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void getPenRTC(IntPtr digitalPen, string serial, IntPtr rtc);

        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void setPenRTC(IntPtr digitalPen, string serial, UInt32 rtc);

        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void setPenPowerOffTime(IntPtr digitalPen, string serial, UInt16 time);

        /// <summary>
        /// Like getPenRTC, this writes its result into a caller-allocated unmanaged buffer.
        /// </summary>
        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void getPenPowerOffTime(IntPtr digitalPen, string serial, IntPtr time);

        /// <summary>
        /// The public mode methods below do not call this, or PenreceiveStorageMode. They pass
        /// fixed codes to setPenTransmitMode instead.
        /// </summary>
        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void PenreceiveRealtimeMode(IntPtr digitalPen, string serial);

        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void PenreceiveStorageMode(IntPtr digitalPen, string serial);

        [DllImport("DrateRo.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern void setPenTransmitMode(IntPtr digitalPen, string serial, int mode);

        [DllImport("DrateRo.dll", EntryPoint = "GetPenCoordMode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int getPenCoordMode(IntPtr digitalPen, string serial);

        /// <summary>
        /// Public event signatures, matching the native ones except that every IntPtr text argument
        /// becomes a string.
        /// </summary>
        public delegate void PenBatteryCapacityEventHandler(ulong time, string penSerial, int penType, byte capacity);
        public delegate void PenBatteryWarningEventHandler(ulong time, string penSerial, int penType);
        public delegate void PenConnectEventHandler(ulong time, string penSerial, int penType);
        public delegate void PenCoordinateEventHandler(ulong time, string penSerial, int penType, string pageAddress, int coordX, int coordY,
                                                byte coordForce, uint offLineDataAllSize, uint offLineDataReceiveSize, int isOffLine, int coordMode);
        public delegate void PenDisconnectEventHandler(ulong time, string penSerial, int penType);
        public delegate void PenDownEventHandler(ulong time, string penSerial, int penType);
        public delegate void PenErrorEventHandler(ulong time, string penSerial, int penType);
        public delegate void PenInfoEventHandler(ulong time, string penSerial, int penType, string productName,
                                                string bluetoothAddr, string sw, string hw, UInt16 pid, UInt16 vid);
        public delegate void PenMemoryFillLevelEventHandler(ulong time, string penSerial, int penType, byte fillLevel, uint storedByte);
        public delegate void PenNewPageEventHandler(ulong time, string penSerial, int penType, string pageAddress);
        public delegate void PenUpEventHandler(ulong time, string penSerial, int penType);

        /// <summary>
        /// Raised from the native callbacks after Start, on whatever thread the native library
        /// calls back on.
        /// </summary>
        public event PenDisconnectEventHandler PenDisconnect;
        public event PenConnectEventHandler PenConnected;
        public event PenUpEventHandler PenUp;
        public event PenDownEventHandler PenDown;
        public event PenErrorEventHandler PenError;
        public event PenCoordinateEventHandler PenCoordinate;
        public event PenNewPageEventHandler PenNewPage;
        public event PenBatteryWarningEventHandler PenBatteryWarning;
        public event PenInfoEventHandler PenInfo;
        public event PenBatteryCapacityEventHandler PenBatteryCapacity;
        public event PenMemoryFillLevelEventHandler PenMemoryFillLevel;

        /// <summary>
        /// Each On*Event method below converts native text only when the event has subscribers.
        /// With no subscribers, the pointers are never read.
        /// </summary>
        private void OnPenConnectEvent(ulong time, IntPtr penSerial, int penType)
        {
            if (PenConnected != null)
            {
                // The serial is read as an ANSI null-terminated string, matching the CharSet on
                // the native declarations.
                string serial = Marshal.PtrToStringAnsi(penSerial);
                PenConnected(time, serial, penType);
            }
        }

        private void OnPenDisconnectEvent(ulong time, IntPtr penSerial, int penType)
        {
            if (PenDisconnect != null)
            {
                string serial = Marshal.PtrToStringAnsi(penSerial);
                PenDisconnect(time, serial, penType);
            }
        }

        private void OnPenUpEvent(ulong time, IntPtr penSerial, int penType)
        {
            if (PenUp != null)
            {
                string serial = Marshal.PtrToStringAnsi(penSerial);
                PenUp(time, serial, penType);
            }
        }

        private void OnPenDownEvent(ulong time, IntPtr penSerial, int penType)
        {
            if (PenDown != null)
            {
                string serial = Marshal.PtrToStringAnsi(penSerial);
                PenDown(time, serial, penType);
            }
        }

        private void OnPenErrorEvent(ulong time, IntPtr penSerial, int penType)
        {
            if (PenError != null)
            {
                string serial = Marshal.PtrToStringAnsi(penSerial);
                PenError(time, serial, penType);
            }
        }

        /// <summary>
        /// Converts both the serial and the page address to strings. All other values, including
        /// force and the offline byte counts, pass through unchanged.
        /// </summary>
        private void OnPenCoordinateEvent(ulong time, IntPtr penSerial, int penType, IntPtr pageAddress, int coordX, int coordY,
                                        byte coordForce/*压感*/, uint offLineDataAllSize, uint offLineDataReceiveSize, int isOffLine, int coordMode)
        {
            if (PenCoordinate != null)
            {
                string serial = Marshal.PtrToStringAnsi(penSerial);
                string address = Marshal.PtrToStringAnsi(pageAddress);
                PenCoordinate(time, serial, penType, address, coordX, coordY, coordForce, offLineDataAllSize, offLineDataReceiveSize, isOffLine, coordMode);
            }
        }

        private void OnPenNewPageEvent(ulong time, IntPtr penSerial, int penType, IntPtr pageAddress)
        {
            if (PenNewPage != null)
            {
                string serial = Marshal.PtrToStringAnsi(penSerial);
                string address = Marshal.PtrToStringAnsi(pageAddress);
                PenNewPage(time, serial, penType, address);
            }
        }

        private void OnPenBatteryWarningEvent(ulong time, IntPtr penSerial, int penType)
        {
            if (PenBatteryWarning != null)
            {
                string serial = Marshal.PtrToStringAnsi(penSerial);
                PenBatteryWarning(time, serial, penType);
            }
        }

        /// <summary>
        /// Converts five native text pointers: serial, product name, Bluetooth address, and
        /// software and hardware version strings. pid and vid pass through as 16-bit numbers.
        /// </summary>
        private void OnPenInfoEvent(ulong time, IntPtr penSerial, int penType, IntPtr productName,
                                    IntPtr bluetoothAddr, IntPtr sw, IntPtr hw, UInt16 pid, UInt16 vid)
        {
            if (PenInfo != null)
            {
                string serial = Marshal.PtrToStringAnsi(penSerial);
                string product = Marshal.PtrToStringAnsi(productName);
                string btAddress = Marshal.PtrToStringAnsi(bluetoothAddr);
                string swVer = Marshal.PtrToStringAnsi(sw);
                string hwVer = Marshal.PtrToStringAnsi(hw);
                
                PenInfo(time, serial, penType, product, btAddress, swVer, hwVer, pid, vid);
            }
        }

        private void OnPenBatteryCapacityEvent(ulong time, IntPtr penSerial, int penType, byte capacity)
        {
            if (PenBatteryCapacity != null)
            {
                string serial = Marshal.PtrToStringAnsi(penSerial);
                PenBatteryCapacity(time, serial, penType, capacity);
            }
        }

        private void OnPenMemoryFillLevelEvent(ulong time, IntPtr penSerial, int penType, byte fillLevel, uint storedByte)
        {
            if (PenMemoryFillLevel != null)
            {
                string serial = Marshal.PtrToStringAnsi(penSerial);
                PenMemoryFillLevel(time, serial, penType, fillLevel, storedByte);
            }
        }

        /// <summary>
        /// Synchronous read: native code fills a 4-byte unmanaged buffer, and the value comes back
        /// through the ref parameter.
        /// </summary>
        public void GetPenRTC(string penSerial, ref UInt32 rtc)
        {
            IntPtr rtcPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UInt32)));
            try
            {
                getPenRTC(digitalPenHIDPtr, penSerial, rtcPtr);
                // The buffer is read as a signed int and cast back. In the default unchecked
                // context the bits are kept, so 0xFFFFFFFF reads as -1 and casts to 4294967295.
                rtc = (UInt32)Marshal.ReadInt32(rtcPtr);
            }
            finally
            {
                // The finally block frees the buffer even if the native call or the read throws.
                Marshal.FreeHGlobal(rtcPtr);
            }
        }

        public void SetPenRTC(string penSerial, UInt32 rtc)
        {
            setPenRTC(digitalPenHIDPtr, penSerial, rtc);
        }

        /// <summary>
        /// Same pattern as GetPenRTC, but with a 2-byte buffer and a UInt16 result.
        /// </summary>
        public void getPowerOffTime(string penSerial, ref UInt16 time)
        {
            IntPtr timePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UInt16)));
            try
            {
                getPenPowerOffTime(digitalPenHIDPtr, penSerial, timePtr);
                // ReadInt16 returns a signed value. For example, 0x8000 reads as -32768, and the
                // unchecked cast restores 32768.
                time = (UInt16)Marshal.ReadInt16(timePtr);
            }
            finally
            {
                Marshal.FreeHGlobal(timePtr);
            }
        }

        public void setPowerOffTime(string penSerial, UInt16 time)
        {
            setPenPowerOffTime(digitalPenHIDPtr, penSerial, time);
        }

        /// <summary>
        /// The four mode methods below each pass a fixed code to setPenTransmitMode: 3 here, 2 for
        /// storage, 0 to stop, 1 to start. SetPenTransmitMode passes any caller value through.
        /// </summary>
        public void receiveRealtimeMode(string penSerial)
        {
            setPenTransmitMode(digitalPenHIDPtr, penSerial, 3);
        }

        public void receiveStorageMode(string penSerial)
        {
            setPenTransmitMode(digitalPenHIDPtr, penSerial, 2);
        }

        public void stopReceiveStroke(string penSerial)
        {
            setPenTransmitMode(digitalPenHIDPtr, penSerial, 0);
        }

        public void startReceiveStroke(string penSerial)
        {
            setPenTransmitMode(digitalPenHIDPtr, penSerial, 1);
        }

        public void SetPenTransmitMode(string penSerial, int mode)
        {
            setPenTransmitMode(digitalPenHIDPtr, penSerial, mode);
        }

        /// <summary>
        /// Returns the native result unchanged. This is a managed overload of the private extern
        /// with the same name, told apart by its parameter list.
        /// </summary>
        public int getPenCoordMode(string penSerial)
        {
            return getPenCoordMode(digitalPenHIDPtr, penSerial);
        }

        public void SetPenHoverMode(bool bHover, string penSerial)
        {
            setHoverMode(digitalPenHIDPtr, bHover, penSerial);
        }

        /// <summary>
        /// Calls the private extern overload that takes the handle, not itself recursively, because
        /// the argument lists differ.
        /// </summary>
        public void clearMemoryCache(string penSerial)
        {
            clearMemoryCache(digitalPenHIDPtr, penSerial);
        }

        /// <summary>
        /// The result is not returned. It arrives later through the PenBatteryCapacity event, when
        /// the native side reports it.
        /// </summary>
        public void GetBatteryCapacity(String penSerial)
        {
            getBatteryCapacity(digitalPenHIDPtr, penSerial);
        }

        /// <summary>
        /// The fill level arrives through the PenMemoryFillLevel event, not as a return value.
        /// </summary>
        public void GetMemoryFillLevel(string penSerial)
        {
            getMemoryFillLevel(digitalPenHIDPtr, penSerial);
        }

        /// <summary>
        /// Registers each stored delegate with the native handle, skipping any that are null. Start
        /// assigns all eleven first, so when called from Start every one is registered.
        /// </summary>
        private void setDpHandlers()
        {
            if (_penConnectEventHandler != null)
            {
                setPenConnectEventHandler(digitalPenHIDPtr, _penConnectEventHandler);
            }

            if (_penDisconnectEventHandler != null)
            {
                setPenDisonnectEventHandler(digitalPenHIDPtr, _penDisconnectEventHandler);
            }

            if (_penUpEventHandler != null)
            {
                setPenUpEventHandler(digitalPenHIDPtr, _penUpEventHandler);
            }

            if (_penDownEventHandler != null)
            {
                setPenDownEventHandler(digitalPenHIDPtr, _penDownEventHandler);
            }

            if (_penCoordinateEventHandler != null)
            {
                setPenCoordinateEventHandler(digitalPenHIDPtr, _penCoordinateEventHandler);
            }

            if (_penErrorEventHandler != null)
            {
                setPenErrorEventHandler(digitalPenHIDPtr, _penErrorEventHandler);
            }

            if (_penBatteryWarningEventHandler != null)
            {
                setPenBatteryWarningEventHandler(digitalPenHIDPtr, _penBatteryWarningEventHandler);
            }

            if (_penInfoEventHandler != null)
            {
                setPenInfoEventHandler(digitalPenHIDPtr, _penInfoEventHandler);
            }

            if (_penNewPageEventHandler != null)
            {
                setPenNewPageEventHandler(digitalPenHIDPtr, _penNewPageEventHandler);
            }

            if (_penBatteryCapacityEventHandler != null)
            {
                setPenBatteryCapacityEventHandler(digitalPenHIDPtr, _penBatteryCapacityEventHandler);
            }

            if (_penMemoryFillLevelEventHandler != null)
            {
                setPenMemoryFillLevelEventHandler(digitalPenHIDPtr, _penMemoryFillLevelEventHandler);
            }
        }

        /// <summary>
        /// Runs when the instance is collected. If Stop was not called, or Start succeeded after
        /// it, stopPen runs first; the native object is then destroyed through the handle.
        /// </summary>
        ~DigitalPenHID()
        {
            if (!unLoad)
                stopPen(digitalPenHIDPtr);
            destoryDigitalPenHID(ref digitalPenHIDPtr);
        }
        /// <summary>
        /// Converts the signed license bytes one by one. In the default unchecked context the bits
        /// are kept, so -1 becomes 255, and the native loader receives the same byte pattern.
        /// </summary>
        private DigitalPenHID(sbyte[] licBytes)
        {
            licenseBytes = new byte[licBytes.Length];
            for (int i = 0; i < licBytes.Length; ++i)
            {
                licenseBytes[i] = (byte)licBytes[i];
            }
            // The handle is stored whatever loadLicense returns, and later calls use it as given.
            digitalPenHIDPtr = loadLicense(licenseBytes, licenseBytes.Length);
        }
        /// <summary>
        /// Returns the existing instance on every call after the first. Later lic arguments are
        /// then ignored, even if they differ.
        /// </summary>
        public static DigitalPenHID GetInstance(sbyte[] lic)
        {
            if (instance == null)
            {
                // A null or empty license returns null and caches nothing, so a later call with
                // valid bytes can still create the instance.
                if (lic == null || lic.Length == 0)
                    return null;
                instance = new DigitalPenHID(lic);
                return instance;
            }
            return instance;
        }
        /// <summary>
        /// Binds the callbacks, registers them, then starts the pen. The registration comes before
        /// startPen so the native side has the callbacks from the moment it starts.
        /// </summary>
        public ERROR_CODE Start()
        {
            // Assigning method groups creates new delegates. Storing them in fields keeps them
            // referenced for as long as the instance lives.
            _penConnectEventHandler = OnPenConnectEvent;
            _penDisconnectEventHandler = OnPenDisconnectEvent;
            _penUpEventHandler = OnPenUpEvent;
            _penDownEventHandler = OnPenDownEvent;
            _penCoordinateEventHandler = OnPenCoordinateEvent;
            _penErrorEventHandler = OnPenErrorEvent;
            _penBatteryWarningEventHandler = OnPenBatteryWarningEvent;
            _penInfoEventHandler = OnPenInfoEvent;
            _penNewPageEventHandler = OnPenNewPageEvent;
            _penBatteryCapacityEventHandler = OnPenBatteryCapacityEvent;
            _penMemoryFillLevelEventHandler = OnPenMemoryFillLevelEvent;

            setDpHandlers();
            // startPen returns an int that is cast to ERROR_CODE, so negative results map to the
            // error members.
            int ret = startPen(digitalPenHIDPtr);
            // Only success clears unLoad. On failure the flag keeps its previous value, which is
            // false on a fresh instance or true after a Stop.
            if (ret == (int)ERROR_CODE.ERROR_OK)
                unLoad = false;
            return (ERROR_CODE)ret;
        }

        /// <summary>
        /// Stops the native pen and marks it stopped, so the finalizer does not call stopPen again.
        /// The handle itself remains until the finalizer destroys it.
        /// </summary>
        public void Stop()
        {
            stopPen(digitalPenHIDPtr);
            unLoad = true;
        }
    }
}
