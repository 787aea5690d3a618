/*
 * Moves text between managed strings and null-terminated UTF-8 in HGlobal memory. FromString
 * allocates a copy that the instance owns until Dispose frees it, while ToString reads a
 * caller-owned buffer and never frees it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ZalleBex.Contracts;

namespace ZalleBex.Native.Runtime.Mono.Core
{
    internal sealed class Utf8NativeString : IDisposable
    {
        private Utf8NativeString(IntPtr pointer)
        {
            this.Pointer = pointer;
        }

        public IntPtr Pointer { get; }

        public static Utf8NativeString FromString(string value)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty);
            // One extra byte holds the terminator, so null or empty input yields a one-byte buffer
            // holding only zero.
            IntPtr pointer = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
            Marshal.WriteByte(pointer, bytes.Length, 0);
            return new Utf8NativeString(pointer);
        }

        public static string ToString(IntPtr pointer, int maxBytes)
        {
            if (pointer == IntPtr.Zero || maxBytes <= 0)
            {
                return string.Empty;
            }

            List<byte> bytes = new List<byte>(maxBytes);
            // Reading stops at the first zero byte or after maxBytes bytes, whichever comes first;
            // with maxBytes 4 and unterminated bytes "abcdef", only "abcd" is decoded.
            for (int offset = 0; offset < maxBytes; offset++)
            {
                byte current = Marshal.ReadByte(pointer, offset);
                if (current == 0)
                {
                    break;
                }

                bytes.Add(current);
            }

            if (bytes.Count == 0)
            {
                return string.Empty;
            }

            return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
        }

        public void Dispose()
        {
            if (this.Pointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(this.Pointer);
            }
        }
    }
}
