// Stand-in for the phone's imaging interfaces: the members the program calls, served by the
// native libole32.so stand-in (stubs/native/ole32.c), whose vtables follow this order.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Microsoft.Drawing
{
	[ComImport, Guid("e052f29a-85e9-417b-8553-2e4d2db34930"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IImagingFactory
	{
		void CreateImageFromFile([MarshalAs(UnmanagedType.LPWStr)] string filename, out IImage image);
	}

	[ComImport, Guid("b8a4f940-65cd-4998-8e3e-1942f709ac05"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IImage
	{
		void GetImageInfo(out ImageInfo info);
		void GetThumbnail(uint thumbWidth, uint thumbHeight, out IImage thumbImage);
		void Draw(IntPtr hdc, ref Rectangle dstRect, IntPtr srcRect);
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct ImageInfo
	{
		public uint Width;
		public uint Height;
		public uint TileWidth;
	}
}
