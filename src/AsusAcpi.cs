using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TufFanControl
{
    /// Talks to the ASUS ACPI layer (\\.\ATKACPI):
    /// DUAL_SUPPORT_STRUCT { UINT32 Function; UINT32 Size; BYTE Data[] } with
    /// Function 'DSTS' = device status, 'DEVS' = device set, plus 'INIT'.
    public sealed class AsusAcpi : IDisposable
    {
        /// <summary>
        /// Win32 device path; the doubled backslashes give \\.\ATKACPI, the DOS device namespace.
        /// </summary>
        private const string DevicePath = "\\\\.\\ATKACPI";
        private const uint IoctlAtkAcpi = 0x22240C;
        /// <summary>
        /// Four ASCII letters packed little-endian, so the first byte on the wire is 'D'.
        /// </summary>
        private const uint MethodDsts = 0x53545344; // 'DSTS'
        private const uint MethodDevs = 0x53564544; // 'DEVS'
        private const uint MethodInit = 0x54494E49; // 'INIT'

        private const uint GenericRead = 0x80000000;
        private const uint GenericWrite = 0x40000000;
        private const uint FileShareRead = 0x00000001;
        private const uint FileShareWrite = 0x00000002;
        private const uint OpenExisting = 3;
        private const uint FileAttributeNormal = 0x80;
        private const int ErrorInsufficientBuffer = 122;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, byte[] lpInBuffer, uint nInBufferSize, byte[] lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        private static readonly IntPtr InvalidHandle = new IntPtr(-1);

        private IntPtr _handle = InvalidHandle;

        public string OpenError { get; private set; }
        public int LastWin32Error { get; private set; }

        /// <summary>
        /// CreateFile signals failure with INVALID_HANDLE_VALUE (-1); zero is also treated as not
        /// open so a default handle never counts.
        /// </summary>
        public bool IsOpen { get { return (long)_handle != -1 && _handle != IntPtr.Zero; } }

        /// <summary>
        /// The constructor never throws; callers must check IsOpen and read OpenError on failure.
        /// </summary>
        public AsusAcpi()
        {
            _handle = CreateFile(DevicePath, GenericRead | GenericWrite, FileShareRead | FileShareWrite, IntPtr.Zero, OpenExisting, FileAttributeNormal, IntPtr.Zero);
            if (!IsOpen)
            {
                // Read immediately, before any other P/Invoke can overwrite the thread's last
                // error.
                int error = Marshal.GetLastWin32Error();
                LastWin32Error = error;
                OpenError = new Win32Exception(error).Message + " (Win32 error " + error + ")";
            }
        }

        /// Sends one method call. args is the Data blob (method specific, little-endian fields).
        public byte[] Call(uint methodId, byte[] args)
        {
            if (!IsOpen)
                return null;

            // Layout is Function (4 bytes), Size (4 bytes) and then the args, so 8 bytes of args
            // give a 16 byte input.
            byte[] input = new byte[8 + args.Length];
            Array.Copy(BitConverter.GetBytes(methodId), 0, input, 0, 4);
            Array.Copy(BitConverter.GetBytes((uint)args.Length), 0, input, 4, 4);
            Array.Copy(args, 0, input, 8, args.Length);

            // Start with a small output buffer and grow it if the driver reports it is too small.
            int size = 32;
            // Buffer sizes run 32, 256 and then 2048 bytes; after three insufficient-buffer
            // failures the call gives up and returns null.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                byte[] output = new byte[size];
                uint returned;
                bool ok = DeviceIoControl(_handle, IoctlAtkAcpi, input, (uint)input.Length, output, (uint)output.Length, out returned, IntPtr.Zero);
                if (ok)
                {
                    // The returned buffer keeps its full allocated length; the byte count the
                    // driver reported is not used to trim it.
                    LastWin32Error = 0;
                    return output;
                }
                LastWin32Error = Marshal.GetLastWin32Error();
                // Only ERROR_INSUFFICIENT_BUFFER is retried; any other error fails at once with
                // the code kept in LastWin32Error.
                if (LastWin32Error != ErrorInsufficientBuffer)
                    return null;
                size *= 8;
            }
            return null;
        }

        private static byte[] TwoArgs(uint a, uint b)
        {
            byte[] data = new byte[8];
            Array.Copy(BitConverter.GetBytes(a), 0, data, 0, 4);
            Array.Copy(BitConverter.GetBytes(b), 0, data, 4, 4);
            return data;
        }

        /// DSTS: full raw status dword (low 16 bits value, high bit 16 "device present").
        public long GetStatus(uint deviceId)
        {
            // The second argument is zero because a plain status read takes no selector.
            byte[] output = Call(MethodDsts, TwoArgs(deviceId, 0));
            if (output == null)
                return -1;
            // The result is unsigned, so -1 can only mean the call failed, never a status value.
            return BitConverter.ToUInt32(output, 0);
        }

        /// Low 16 bits of DSTS, or -1 if the device did not answer.
        public int GetValue(uint deviceId)
        {
            long status = GetStatus(deviceId);
            // A device counts as present only when the high word is exactly 1, so 0x00010032 gives
            // 0x32 = 50 and 0x00000032 gives -1.
            if (status < 0 || (status >> 16) != 1)
                return -1;
            return (int)(status & 0xFFFF);
        }

        /// DSTS with a selector argument, used to read per-device buffers.
        public byte[] GetBuffer(uint deviceId, uint arg)
        {
            return Call(MethodDsts, TwoArgs(deviceId, arg));
        }

        /// DEVS with a value. -1 on Windows call failure, otherwise the BIOS result.
        public int SetValue(uint deviceId, uint value)
        {
            byte[] output = Call(MethodDevs, TwoArgs(deviceId, value));
            if (output == null)
                return -1;
            return BitConverter.ToInt32(output, 0);
        }

        /// DEVS with a buffer. Data = deviceId (4 bytes LE) followed by the buffer bytes.
        public int SetBuffer(uint deviceId, byte[] data)
        {
            byte[] args = new byte[4 + data.Length];
            Array.Copy(BitConverter.GetBytes(deviceId), 0, args, 0, 4);
            Array.Copy(data, 0, args, 4, data.Length);
            byte[] output = Call(MethodDevs, args);
            if (output == null)
                return -1;
            return BitConverter.ToInt32(output, 0);
        }

        /// <summary>
        /// INIT is sent with 8 zero bytes as its data blob.
        /// </summary>
        public int Init()
        {
            byte[] output = Call(MethodInit, new byte[8]);
            if (output == null)
                return -1;
            return BitConverter.ToInt32(output, 0);
        }

        public void Dispose()
        {
            // Guarded so that a second Dispose, or one after a failed open, never closes an
            // invalid handle.
            if (IsOpen)
            {
                CloseHandle(_handle);
                _handle = InvalidHandle;
            }
        }
    }
}
