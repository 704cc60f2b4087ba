/*
 * Manages a preview made of a container window and a child preview window, along with a Direct3D
 * 11 device, its context and a DXGI swap chain. MovePreview repositions the preview window.
 * DestroyPreviewWindow tears down both windows under WindowLock. Disposal destroys the swap chain
 * before the windows.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace CamoSupport
{
	public partial class VideoPreview : IDisposable
	{
		public bool Visible;

		public bool IsCleared;

		private readonly object WindowLock = new object();

		private VideoResolution _SwapchainResolution;

		public VideoResolution SwapchainResolution
		{
			get
			{
				return _SwapchainResolution;
			}
		}

		private unsafe ID3D11Device *Device;

		private unsafe ID3D11DeviceContext *DeviceContext;

		public unsafe nint WindowHandle
		{
			get
			{
				// Exposes the container handle, not the preview handle, and returns zero once
				// DestroyPreviewWindow has cleared it.
				IntPtr intPtr = new IntPtr(ContainerHandle);
				GC.KeepAlive(this);
				return intPtr;
			}
		}

		private unsafe HWND__ *ContainerHandle;

		private unsafe HWND__ *PreviewHandle;

		private unsafe IDXGISwapChain1 *SwapChain;

		[DllImport("user32.dll")]
		private static extern unsafe int MoveWindow(HWND__* hWnd, int x, int y, int width, int height, int repaint);

		[DllImport("user32.dll")]
		private static extern unsafe int DestroyWindow(HWND__* hWnd);

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}

		public unsafe void MovePreview(int x, int y, int width, int height)
		{
			// The handle is read once, and nothing happens if the preview window is already gone.
			HWND__ *previewHandle = PreviewHandle;
			if (previewHandle != null)
			{
				// A final argument of 0 asks MoveWindow not to repaint.
				MoveWindow(previewHandle, x, y, width, height, 0);
			}
			GC.KeepAlive(this);
		}

		public unsafe void DestroyPreviewWindow()
		{
			// The lock serializes teardown, and each handle is set to null after it is destroyed,
			// so a repeated call is a no-op.
			lock (WindowLock)
			{
				HWND__* previewHandle = PreviewHandle;
				if (previewHandle != null)
				{
					// The preview window is destroyed before the container window.
					DestroyWindow(previewHandle);
					PreviewHandle = null;
				}
				HWND__* containerHandle = ContainerHandle;
				if (containerHandle != null)
				{
					DestroyWindow(containerHandle);
					ContainerHandle = null;
				}
			}
			GC.KeepAlive(this);
		}

		private void Destroy()
		{
			DestroySwapchain();
			DestroyPreviewWindow();
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool disposing)
		{
			// The order matches Destroy: the swap chain first, then the windows, whatever the
			// value of disposing.
			DestroySwapchain();
			DestroyPreviewWindow();
		}
	}
}
