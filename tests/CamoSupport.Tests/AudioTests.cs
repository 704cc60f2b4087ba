/*
 * Tests the virtual camera and microphone plumbing. Each test sets the StubVirtualCamera,
 * StubVirtualMicrophone or StubMicrophone switches, drives VideoDriverSink, AudioSink,
 * AudioRepeater or AudioDriverMonitor, and then checks what reached the stub devices or which
 * exception type came back. The Fresh base constructor resets those static switches and lists
 * before every test, so each test starts with installed devices that accept data and have nothing
 * recorded.
 */
using System;
using System.Threading;
using CamoSupport;
using Xunit;

namespace CamoSupport.Tests
{
    public class AudioTests : Fresh
    {
        [Fact]
        public unsafe void VirtualCameraTakesFramesAndReportsConnections()
        {
            byte[] frame = { 1, 2, 3, 4, 5, 6, 7, 8 };
            VideoDriverSink sink = new VideoDriverSink();
            fixed (byte* data = frame)
                sink.PushFrameBytes((IntPtr)data, frame.Length);
            Assert.Equal(frame, Assert.Single(StubVirtualCamera.Frames));
            // The connection event stays unset until the camera's connection changes; WaitOne(0)
            // polls it without blocking.
            Assert.False(sink.ConnectionEvent.WaitOne(0));
            StubVirtualCamera.ChangeConnection();
            Assert.True(sink.ConnectionEvent.WaitOne(0));

            // When frames are refused, the push must surface as a VideoDriverSinkException.
            StubVirtualCamera.RefuseFrames = true;
            fixed (byte* data = frame)
            {
                IntPtr bytes = (IntPtr)data;
                Assert.Throws<VideoDriverSinkException>(() => sink.PushFrameBytes(bytes, frame.Length));
            }
            // A second Dispose must not throw, and after disposal a connection change no longer
            // signals the event.
            sink.Dispose();
            sink.Dispose();
            StubVirtualCamera.ChangeConnection();
            Assert.False(sink.ConnectionEvent.WaitOne(0));
        }

        [Fact]
        public void VirtualCameraThatCantBeOpenedIsReportedByCause()
        {
            // Each switch is added on top of the previous ones, which fixes the precedence. A
            // missing driver beats denied access, and denied access beats a version mismatch.
            StubVirtualCamera.Version = 2;
            Assert.Throws<VideoDriverVersionMismatchException>(() => new VideoDriverSink());
            StubVirtualCamera.AccessDenied = true;
            Assert.Throws<VideoDriverPermissionException>(() => new VideoDriverSink());
            StubVirtualCamera.Installed = false;
            Assert.Throws<VideoDriverNotFoundException>(() => new VideoDriverSink());
        }

        [Fact]
        public unsafe void AudioSinkSendsPaddedPackagesUntilClosed()
        {
            AudioSink sink = new AudioSink();
            Assert.True(sink.Running);
            byte[] audio = { 1, 2, 3, 4 };
            fixed (byte* data = audio)
            {
                IntPtr bytes = (IntPtr)data;
                // Only the first write is recorded. The 10000-byte write is rejected with its
                // length as UnsupportedValue, and the last write is refused by the microphone.
                sink.WaitForWriteTime();
                sink.Write(bytes, audio.Length);
                sink.WaitForWriteTime();
                Assert.Equal(10000, Assert.Throws<AudioException>(() => sink.Write(bytes, 10000)).UnsupportedValue);
                StubVirtualMicrophone.RefusePackages = true;
                Assert.Throws<AudioException>(() => sink.Write(bytes, audio.Length));
            }
            byte[] package = Assert.Single(StubVirtualMicrophone.Packages);
            // The four audio bytes arrive padded to 960 bytes. Byte 3 is the last audio byte (4),
            // and byte 4 is the first padding zero.
            Assert.Equal((960, 4, 0), (package.Length, package[3], package[4]));
            sink.Dispose();
            Assert.False(sink.Running);
            // After disposal Running is false and WaitForWriteTime returns instead of blocking the
            // test.
            sink.WaitForWriteTime();
        }

        [Fact]
        public void AudioSinkIsClosedWhenOnlyFinalized()
        {
            new AudioSink();
            // The unreferenced sink is collected and finalized; a new sink is then created with
            // the microphone uninstalled and must still throw AudioException.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Throws<AudioException>(() => { StubVirtualMicrophone.Installed = false; new AudioSink(); });
        }

        private static bool Eventually(Func<bool> condition)
        {
            // Polls up to 200 times, 10 ms apart (about 2 s). It then checks once more, so a
            // condition that became true during the last sleep still counts.
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(10);
            return condition();
        }

        [Fact]
        public void RepeaterCopiesTheMicrophoneWhileRecording()
        {
            StubMicrophone mic = new StubMicrophone { Id = "mic", SampleRate = 44100 };
            StubMicrophone.Registry.Add(mic);
            using AudioRepeater repeater = new AudioRepeater("mic", 50, true);
            // The sample rate is null until Start opens the microphone, and it is null again after
            // Stop.
            Assert.Null(repeater.GetSampleRate());
            repeater.Start();
            Assert.Equal(44100, repeater.GetSampleRate());
            mic.Capture(new byte[] { 9, 9 });
            Thread.Sleep(100);
            // Captures made before SetRecording(true) are dropped, so nothing has been sent after
            // 100 ms.
            Assert.Empty(StubVirtualMicrophone.Packages);

            repeater.SetRecording(true);
            DateTime captured = DateTime.UtcNow;
            mic.Capture(new byte[] { 7, 8 });
            Assert.True(Eventually(() => StubVirtualMicrophone.Packages.Count == 1));
            // The 50 ms delay passed to the constructor holds each capture back before it is sent;
            // the check allows 45 ms.
            Assert.True(DateTime.UtcNow - captured >= TimeSpan.FromMilliseconds(45));
            Assert.Equal((7, 8), (StubVirtualMicrophone.Packages[0][0], StubVirtualMicrophone.Packages[0][1]));

            AudioException reported = null;
            repeater.OnError += e => reported = e;
            // A refused package is reported through OnError asynchronously, so the test polls
            // until the handler has run.
            StubVirtualMicrophone.RefusePackages = true;
            mic.Capture(new byte[] { 5, 6 });
            Assert.True(Eventually(() => reported != null));

            repeater.Stop();
            Assert.Null(repeater.GetSampleRate());
        }

        [Fact]
        public void RepeaterDelayGrowsWhenTheVirtualMicrophoneFallsBehind()
        {
            StubMicrophone.Registry.Add(new StubMicrophone { Id = "mic", SampleRate = 48000 });
            using AudioRepeater repeater = new AudioRepeater("mic", 10, true);
            int delay = 0;
            repeater.OnDynamicDelayChanged += ms => delay = ms;
            repeater.Start();
            repeater.SetRecording(true);
            // Holding each package for 100 ms makes the virtual microphone fall behind the
            // captures. This must push the delay reported by OnDynamicDelayChanged above the
            // starting 10 ms.
            StubVirtualMicrophone.HoldMs = 100;
            StubMicrophone.Registry[0].Capture(new byte[] { 1, 2 });
            StubMicrophone.Registry[0].Capture(new byte[] { 3, 4 });
            Assert.True(Eventually(() => delay > 10));
        }

        [Fact]
        public void RepeaterOnAnUnknownMicrophoneCantStart()
        {
            using AudioRepeater repeater = new AudioRepeater("no such mic", 0, true);
            // Start on an unknown microphone id throws AudioException and leaves no sample rate.
            Assert.Throws<AudioException>(repeater.Start);
            Assert.Null(repeater.GetSampleRate());
        }

        [Fact]
        public void DriverMonitorOpensTheVirtualMicrophone()
        {
            // Construction opens the virtual microphone, so it throws once the microphone is
            // marked uninstalled.
            new AudioDriverMonitor().Dispose();
            StubVirtualMicrophone.Installed = false;
            Assert.Throws<AudioException>(() => new AudioDriverMonitor());
        }
    }
}
