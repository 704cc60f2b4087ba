using System;
using System.Collections.Generic;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;

[assembly: ComVisible(false)]

namespace msclr
{
	internal struct _detail_class
	{
		public struct dummy_struct
		{
			public static readonly string dummy_string = "";
		}

		public static string _safe_true = _detail_class.dummy_struct.dummy_string;
		public static string _safe_false = null;
	}

	namespace interop
	{
		internal class context_node_base
		{
			public context_node_base() {}
			public static bool _Needs_Context = true;
		}

		internal class NativePointerHandle : context_node_base, IDisposable
		{
			private unsafe sbyte* _ptr;

			~NativePointerHandle()
			{
				Dispose(false);
			}

			protected virtual unsafe void Dispose(bool disposing)
			{
				NativeMethods.GlobalFree(_ptr);
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}
		}

		internal class NativeStringHandle : context_node_base, IDisposable
		{
			private IntPtr _ip;

			public unsafe NativeStringHandle(char** _to_object, string _from_object)
			{
				_ip = Marshal.StringToHGlobalUni(_from_object);
				*_to_object = (char*)_ip.ToPointer();
			}

			~NativeStringHandle()
			{
				Dispose(false);
			}

			private void FreeString()
			{
				if (_ip != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(_ip);
				}
			}

			protected virtual void Dispose(bool disposing)
			{
				FreeString();
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}
		}

		internal class marshal_context : IDisposable
		{
			// internal private implementation
			// stores pointers to objects needed to  be clean up at the end of call

			internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

			public marshal_context() {}

			private void _cleanup()
			{
				foreach (object o in _clean_up_list)
				{
					IDisposable o_to_dispose = o as IDisposable;

					if (o_to_dispose != null)
					{
						o_to_dispose.Dispose();
					}
				}
			}

			protected virtual void Dispose(bool disposing)
			{
				if (disposing)
				{
					_cleanup();
				}
			}

			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
				GC.KeepAlive(this);
			}
		}// end of interop::marshal_context()
	}// end of interop namespace
} // end of msclr namespace

namespace CamoSupport
{
    public class VideoResolution
    {
        private int _Width;
        private int _Height;

        public VideoResolution(int width, int height)
        {
            _Width = width;
            _Height = height;
        }

        public int Width
        {
            get { return _Width; }
        }

        public int Height
        {
            get { return _Height; }
        }

        public bool Equals(VideoResolution other)
        {
            if (other == null)
                return false;

            return (_Width == other._Width) && (_Height == other._Height);
        }
    }

    public partial class VideoTexture : IDisposable
    {
        public delegate void DownloadCallback(IntPtr dataPtr, int stride);

        private VideoResolution _Resolution;
        private VideoTextureType _Type;

        private unsafe ID3D11Texture2D * _Texture;
        private unsafe ID3D11Texture2D * _StagingTexture;
        private unsafe ID3D11Device * Device;
        private unsafe ID3D11DeviceContext * DeviceContext;
        private unsafe D3D11_MAPPED_SUBRESOURCE * MappedResource;

        internal unsafe ID3D11Texture2D * Texture
        {
            get { return _Texture; }
        }

        public VideoResolution Resolution
        {
            get { return _Resolution; }
        }

        public VideoTextureType Type
        {
            get { return _Type; }
        }

        public unsafe IntPtr GetTextureIntPtr()
        {
            return new IntPtr(_Texture);
        }

        ~VideoTexture()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            Destroy();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public partial class VideoOverlay : IDisposable
    {
        private unsafe ID3D11Texture2D * _Texture;

        internal unsafe ID3D11Texture2D * Texture
        {
            get { return _Texture; }
        }

        ~VideoOverlay()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            Destroy();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public partial class VideoTransitionProcessor : IDisposable
    {
        private unsafe ID2D1Device2 * Device;
        private unsafe ID2D1DeviceContext2 * DeviceContext;
        private unsafe ID2D1Effect * BlurEffect;
        private unsafe ID2D1Bitmap1* LastValidFrame;
        private unsafe ID2D1Bitmap1 * OverlayBitmap;

        private CamoSupport.VideoTexture CurrentSource;
        private CamoSupport.VideoTexture CurrentDest;
        private CamoSupport.VideoOverlay CurrentOverlay;

        ~VideoTransitionProcessor()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            Destroy();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
