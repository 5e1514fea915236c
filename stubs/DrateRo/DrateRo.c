/*
 * DrateRo.c - native Linux stand-in for the vendor USB digital-pen driver
 * DrateRo.dll, as P/Invoked by 001_DrateRoHID/src/DigitalPenHID.cs.
 *
 * The licence check in this stand-in always refuses: there is no licence
 * key, nothing passes the check, and startPen() therefore always returns
 * ERROR_LICENSE_VALIDATION_FAILED (-3). No pen is ever started, so the
 * event callbacks that the managed side registers are stored but never
 * called. Every entry point tolerates a NULL handle.
 *
 * Build: gcc -shared -fPIC -O2 -Wall -Wextra -o libDrateRo.so DrateRo.c
 * (norreno.csproj builds it next to the exe). Mono finds it through
 * <dllmap dll="DrateRo.dll" target="libDrateRo.so"/>.
 *
 * All entry points are cdecl. Marshalling notes (matching the C# side):
 *   C# ulong -> uint64_t, uint -> uint32_t, UInt16 -> uint16_t, byte -> uint8_t,
 *   C# bool parameter (default marshalling, Win32 BOOL) -> int,
 *   C# string (CharSet.Ansi) -> const char*, IntPtr -> void*,
 *   ref IntPtr -> void**.
 */
#include <stdint.h>
#include <stdlib.h>

#define ERROR_LICENSE_VALIDATION_FAILED (-3)

/* Callback types, mirroring the [UnmanagedFunctionPointer(Cdecl)] delegates. */
typedef void (*PenBatteryCapacityCb)(uint64_t time, const char *penSerial, int penType, uint8_t capacity);
typedef void (*PenBatteryWarningCb)(uint64_t time, const char *penSerial, int penType);
typedef void (*PenConnectCb)(uint64_t time, const char *penSerial, int penType);
typedef void (*PenCoordinateCb)(uint64_t time, const char *penSerial, int penType, const char *pageAddress,
                                int coordX, int coordY, uint8_t coordForce, uint32_t offLineDataAllSize,
                                uint32_t offLineDataReceiveSize, int isOffLine, int coordMode);
typedef void (*PenDisconnectCb)(uint64_t time, const char *penSerial, int penType);
typedef void (*PenDownCb)(uint64_t time, const char *penSerial, int penType);
typedef void (*PenErrorCb)(uint64_t time, const char *penSerial, int penType);
typedef void (*PenInfoCb)(uint64_t time, const char *penSerial, int penType, const char *productName,
                          const char *bluetoothAddr, const char *sw, const char *hw, uint16_t pid, uint16_t vid);
typedef void (*PenMemoryFillLevelCb)(uint64_t time, const char *penSerial, int penType, uint8_t fillLevel,
                                     uint32_t storedByte);
typedef void (*PenNewPageCb)(uint64_t time, const char *penSerial, int penType, const char *pageAddress);
typedef void (*PenUpCb)(uint64_t time, const char *penSerial, int penType);

/* The handle returned by loadLicense. It keeps no licence data at all. */
typedef struct DigitalPenHID {
    int licensed; /* always 0 */
    PenConnectCb onConnect;
    PenDisconnectCb onDisconnect;
    PenUpCb onUp;
    PenDownCb onDown;
    PenCoordinateCb onCoordinate;
    PenErrorCb onError;
    PenBatteryWarningCb onBatteryWarning;
    PenInfoCb onInfo;
    PenNewPageCb onNewPage;
    PenBatteryCapacityCb onBatteryCapacity;
    PenMemoryFillLevelCb onMemoryFillLevel;
} DigitalPenHID;

/* ---- lifetime ---------------------------------------------------------- */

/* IntPtr loadLicense(byte[] dat, int nlen): the bytes are ignored. */
void *loadLicense(const unsigned char *dat, int nlen)
{
    (void)dat;
    (void)nlen;
    DigitalPenHID *h = calloc(1, sizeof *h);
    return h; /* NULL only if out of memory */
}

/* void destoryDigitalPenHID(ref IntPtr p) - spelling as in the vendor DLL. */
void destoryDigitalPenHID(void **p)
{
    if (p == NULL)
        return;
    free(*p);
    *p = NULL;
}

/* int startPen(IntPtr): the licence check always fails. */
int startPen(void *digitalPen)
{
    (void)digitalPen;
    return ERROR_LICENSE_VALIDATION_FAILED;
}

void stopPen(void *digitalPen)
{
    (void)digitalPen;
}

/* ---- event handler registration (stored, never called) ----------------- */

#define SETTER(name, type, field)                         \
    void name(void *digitalPen, type fun)                 \
    {                                                     \
        if (digitalPen != NULL)                           \
            ((DigitalPenHID *)digitalPen)->field = fun;   \
    }

SETTER(setPenConnectEventHandler, PenConnectCb, onConnect)
SETTER(setPenDisonnectEventHandler, PenDisconnectCb, onDisconnect) /* sic */
SETTER(setPenUpEventHandler, PenUpCb, onUp)
SETTER(setPenDownEventHandler, PenDownCb, onDown)
SETTER(setPenCoordinateEventHandler, PenCoordinateCb, onCoordinate)
SETTER(setPenErrorEventHandler, PenErrorCb, onError)
SETTER(setPenBatteryWarningEventHandler, PenBatteryWarningCb, onBatteryWarning)
SETTER(setPenInfoEventHandler, PenInfoCb, onInfo)
SETTER(setPenNewPageEventHandler, PenNewPageCb, onNewPage)
SETTER(setPenBatteryCapacityEventHandler, PenBatteryCapacityCb, onBatteryCapacity)
SETTER(setPenMemoryFillLevelEventHandler, PenMemoryFillLevelCb, onMemoryFillLevel)

/* ---- pen commands: no pen is connected, so they do nothing ------------- */

/* EntryPoint = "SetHoverMode"; C# bool mode -> Win32 BOOL (int). */
void SetHoverMode(void *digitalPen, int mode, const char *serial)
{
    (void)digitalPen; (void)mode; (void)serial;
}

/* EntryPoint = "ClearMemoryCache" */
void ClearMemoryCache(void *digitalPen, const char *serial)
{
    (void)digitalPen; (void)serial;
}

void getMemoryFillLevel(void *digitalPen, const char *serial)
{
    (void)digitalPen; (void)serial;
}

void getBatteryCapacity(void *digitalPen, const char *serial)
{
    (void)digitalPen; (void)serial;
}

/* rtc is an IntPtr to a uint32 on the managed side. */
void getPenRTC(void *digitalPen, const char *serial, uint32_t *rtc)
{
    (void)digitalPen; (void)serial;
    if (rtc != NULL)
        *rtc = 0;
}

void setPenRTC(void *digitalPen, const char *serial, uint32_t rtc)
{
    (void)digitalPen; (void)serial; (void)rtc;
}

void setPenPowerOffTime(void *digitalPen, const char *serial, uint16_t time)
{
    (void)digitalPen; (void)serial; (void)time;
}

/* time is an IntPtr to a uint16 on the managed side. */
void getPenPowerOffTime(void *digitalPen, const char *serial, uint16_t *time)
{
    (void)digitalPen; (void)serial;
    if (time != NULL)
        *time = 0;
}

void PenreceiveRealtimeMode(void *digitalPen, const char *serial)
{
    (void)digitalPen; (void)serial;
}

void PenreceiveStorageMode(void *digitalPen, const char *serial)
{
    (void)digitalPen; (void)serial;
}

void setPenTransmitMode(void *digitalPen, const char *serial, int mode)
{
    (void)digitalPen; (void)serial; (void)mode;
}

/* EntryPoint = "GetPenCoordMode": unknown, as no pen is connected. */
int GetPenCoordMode(void *digitalPen, const char *serial)
{
    (void)digitalPen; (void)serial;
    return -1;
}
