using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// The module class: the native functions of the library and the Windows functions they call.
/// </summary>
internal static unsafe class Module1
{
    /// <summary>
    /// The device interface class of the Wii Remote driver; a GUID of this library's own.
    /// </summary>
    internal static readonly Guid GUID_DEVINTERFACE_WIIMOTE = new Guid("f0fe8d26-bf3a-490f-92e7-78c01587ff45");

    [DllImport("kernel32")]
    internal static extern int CloseHandle(void* hObject);
    [DllImport("kernel32")]
    internal static extern void* CreateFileW(char* lpFileName, uint dwDesiredAccess, uint dwShareMode, _SECURITY_ATTRIBUTES* lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, void* hTemplateFile);
    [DllImport("kernel32", SetLastError = true)]
    internal static extern int ReadFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToRead, uint* lpNumberOfBytesRead, _OVERLAPPED* lpOverlapped);
    [DllImport("kernel32")]
    internal static extern int GetOverlappedResult(void* hFile, _OVERLAPPED* lpOverlapped, uint* lpNumberOfBytesTransferred, int bWait);
    [DllImport("kernel32")]
    internal static extern int CancelIoEx(void* hFile, _OVERLAPPED* lpOverlapped);

    [DllImport("setupapi")]
    internal static extern void* SetupDiGetClassDevsW(_GUID* ClassGuid, char* Enumerator, HWND__* hwndParent, uint Flags);
    [DllImport("setupapi")]
    internal static extern int SetupDiEnumDeviceInterfaces(void* DeviceInfoSet, void* DeviceInfoData, _GUID* InterfaceClassGuid, uint MemberIndex, _SP_DEVICE_INTERFACE_DATA* DeviceInterfaceData);
    [DllImport("setupapi")]
    internal static extern int SetupDiGetDeviceInterfaceDetailW(void* DeviceInfoSet, _SP_DEVICE_INTERFACE_DATA* DeviceInterfaceData, void* DeviceInterfaceDetailData, uint DeviceInterfaceDetailDataSize, uint* RequiredSize, void* DeviceInfoData);
    [DllImport("setupapi")]
    internal static extern int SetupDiDestroyDeviceInfoList(void* DeviceInfoSet);

    [DllImport("msvcp140")]
    internal static extern void __ExceptionPtrCopy(std.exception_ptr* dest, std.exception_ptr* source);
    [DllImport("msvcp140")]
    internal static extern void __ExceptionPtrDestroy(std.exception_ptr* dest);

    /// <summary>
    /// Allocates a native block, zeroed as a value-initialized native object is.
    /// </summary>
    internal static void* @new(ulong size)
    {
        return NativeMemory.AllocZeroed((nuint)size);
    }

    /// <summary>
    /// Frees a block from @new; null is allowed and the size is not needed.
    /// </summary>
    internal static void delete(void* block, ulong size)
    {
        NativeMemory.Free(block);
    }

    /// <summary>
    /// Destroys the list: frees every path it holds and its array, leaving it empty.
    /// </summary>
    internal static void rk(std.NativeDeviceList* list)
    {
        for (char** Path = list->_Myfirst; Path < list->_Mylast; Path++)
        {
            delete(*Path, 0ul);
        }
        delete(list->_Myfirst, (ulong)(list->_Myend - list->_Myfirst) * (ulong)sizeof(char*));
        list->_Myfirst = null;
        list->_Mylast = null;
        list->_Myend = null;
    }

    /// <summary>
    /// Appends a path to the list, which then owns it; the array doubles when it is full.
    /// </summary>
    internal static void NativeDeviceList_Add(std.NativeDeviceList* list, char* Path)
    {
        if (list->_Mylast == list->_Myend)
        {
            long Count = list->_Mylast - list->_Myfirst;
            long Capacity = Count == 0 ? 4 : Count * 2;
            char** Items = (char**)@new((ulong)(Capacity * sizeof(char*)));
            Buffer.MemoryCopy(list->_Myfirst, Items, Capacity * sizeof(char*), Count * sizeof(char*));
            delete(list->_Myfirst, (ulong)(Count * sizeof(char*)));
            list->_Myfirst = Items;
            list->_Mylast = Items + Count;
            list->_Myend = Items + Capacity;
        }
        *list->_Mylast = Path;
        list->_Mylast++;
    }

    /// <summary>
    /// Empties the enumerator's list, then adds the path of each present device interface of the
    /// Wii Remote device interface class.
    /// </summary>
    internal static void WiimoteDeviceInterfaceEnumerator_Fill(WiimoteDeviceInterfaceEnumerator* Enumerator)
    {
        std.NativeDeviceList* Devices = (std.NativeDeviceList*)Enumerator;
        _SP_DEVICE_INTERFACE_DATA DeviceInterfaceData;
        Guid ClassGuid = GUID_DEVINTERFACE_WIIMOTE;

        rk(Devices);
        //DIGCF_PRESENT | DIGCF_DEVICEINTERFACE
        void* DeviceInfoSet = SetupDiGetClassDevsW((_GUID*)&ClassGuid, null, null, 0x12u);
        if (DeviceInfoSet == (void*)-1)
            return;
        //cbSize is the first member
        *(int*)&DeviceInterfaceData = sizeof(_SP_DEVICE_INTERFACE_DATA);
        for (uint Index = 0; SetupDiEnumDeviceInterfaces(DeviceInfoSet, null, (_GUID*)&ClassGuid, Index, &DeviceInterfaceData) != 0; Index++)
        {
            //The first call only tells the size of the detail data
            uint RequiredSize = 0;
            SetupDiGetDeviceInterfaceDetailW(DeviceInfoSet, &DeviceInterfaceData, null, 0u, &RequiredSize, null);
            byte* Detail = (byte*)@new(RequiredSize);
            //cbSize of a 64-bit SP_DEVICE_INTERFACE_DETAIL_DATA_W; DevicePath follows it at offset 4
            *(int*)Detail = 8;
            if (SetupDiGetDeviceInterfaceDetailW(DeviceInfoSet, &DeviceInterfaceData, Detail, RequiredSize, null, null) != 0)
            {
                char* DevicePath = (char*)(Detail + 4);
                long Length = 0;
                while (DevicePath[Length] != '\0')
                    Length++;
                char* Path = (char*)@new((ulong)((Length + 1) * sizeof(char)));
                Buffer.MemoryCopy(DevicePath, Path, (Length + 1) * sizeof(char), (Length + 1) * sizeof(char));
                NativeDeviceList_Add(Devices, Path);
            }
            delete(Detail, RequiredSize);
        }
        SetupDiDestroyDeviceInfoList(DeviceInfoSet);
    }
}

namespace std
{
    /// <summary>
    /// The device interface paths found, each a null-terminated UTF-16 string in a native block,
    /// held in a growing array from _Myfirst to _Mylast with room up to _Myend.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [NativeCppClass]
    [UnsafeValueType]
    unsafe struct NativeDeviceList
    {
        internal char** _Myfirst;
        internal char** _Mylast;
        internal char** _Myend;
    }
}

/// <summary>
/// Lists the present Wii Remote device interfaces; its list is its first member.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass]
[UnsafeValueType]
struct WiimoteDeviceInterfaceEnumerator
{
    std.NativeDeviceList Devices;
}
