/*
 * Base class for the test classes. Its constructor returns every static stub list and switch to a
 * known default, including MLModel's cached device list. Three helpers read a texture's pixels
 * into an array, fetch a private pointer field by reflection, and register a temporary raw video
 * file with the stub camera.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using CamoSupport;
using CamoSupport.UVC;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CamoSupport.Tests
{
    /// <summary>Puts every stand-in registry back to its default before each test.</summary>
    public abstract class Fresh
    {
        /// <summary>
        /// xUnit builds a new test class instance for each test, so this reset runs before every
        /// test.
        /// </summary>
        protected Fresh()
        {
            StubAdapter.Registry.Clear();
            StubAdapter.Registry.Add(StubAdapter.Warp);
            StubCamera.Registry.Clear();
            StubCamera.VideoFiles.Clear();
            StubCamera.StartupResult = 0;
            UVCDeviceReader.OverrideVideo = null;
            cnn.Openvino.Available = true;
            cnn.Openvino.Registry.Clear();
            cnn.Openvino.Registry.Add(new cnn.OpenvinoDeviceInfo { Name = "CPU", Integrated = true });
            // Nulls MLModel's private static device cache so that GetOpenvinoDevices reads the
            // registry again.
            typeof(MLModel).GetField("_openvinoDevices", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            StubVirtualCamera.Installed = true;
            StubVirtualCamera.AccessDenied = StubVirtualCamera.RefuseFrames = false;
            StubVirtualCamera.Version = 1;
            StubVirtualCamera.Frames.Clear();
            StubVirtualMicrophone.Installed = true;
            StubVirtualMicrophone.RefusePackages = false;
            StubVirtualMicrophone.HoldMs = 0;
            StubVirtualMicrophone.Packages.Clear();
            StubMicrophone.Registry.Clear();
        }

        protected static unsafe byte[] Read(VideoTexture texture)
        {
            byte[] bytes = null;
            texture.Download((data, stride) =>
            {
                // The buffer holds stride × height bytes, row padding included; bytes stays null
                // if Download never calls back.
                bytes = new byte[stride * texture.Resolution.Height];
                Marshal.Copy(data, bytes, 0, bytes.Length);
            });
            return bytes;
        }

        protected static unsafe T* Field<T>(object owner, string name) where T : unmanaged
        {
            // Pointer.Unbox turns the boxed pointer value of the field into a void*. The field
            // must be a private instance field declared on the owner's runtime type, or GetField
            // returns null.
            return (T*)Pointer.Unbox(owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner));
        }

        protected static string TempFile(byte[] frames, uint width, uint height)
        {
            string path = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllBytes(path, frames);
            // Records the frame size for this path with the stub camera; the file itself is not
            // deleted here.
            StubCamera.VideoFiles[path] = (width, height);
            return path;
        }
    }
}
