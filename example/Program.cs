// Runs each job of the library once on made-up input, through the stand-ins of stubs/.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using CamoSupport;
using CamoSupport.UVC;

// The block is unsafe for the fixed buffers passed on as pointers and for the pointer member
// written through MaskEffect.
unsafe
{
    // The library's own small rules.
    TrackedPosition box = new TrackedPosition { CenterX = 100, CenterY = 50, Width = 40, Height = 20 };
    Console.WriteLine($"TrackedPosition edges: left {box.Left}, top {box.Top}, right {box.Right}, bottom {box.Bottom}");
    Console.WriteLine($"640x480 equals 640x480: {new VideoResolution(640, 480).Equals(new VideoResolution(640, 480))}; equals null: {new VideoResolution(640, 480).Equals(null)}");
    Console.WriteLine($"Right-hand confidence 0.5 is left-handed: {new HandLandmarkResult { RightHandConfidence = 0.5f }.LeftHanded}");
    Console.WriteLine($"AudioException.UnsupportedValue: {new AudioException("plain").UnsupportedValue}, {new AudioException("rate", null, 96000).UnsupportedValue}");

    // Video device, textures, overlay, preview.
    StubAdapter.Registry.Add(new StubAdapter { Description = "NVIDIA GeForce RTX 3060", VendorId = 0x10DE, Luid = 0x100000002 });
    using VideoDevice warp = new VideoDevice(null);
    using VideoDevice rtx = new VideoDevice(new AdapterLuid(2, 1));
    foreach (VideoDevice d in new[] { warp, rtx })
        Console.WriteLine($"{d.Description}: WARP {d.IsWARP}, LUID {(d.Luid == null ? "none" : d.Luid.Value.HighPart + ":" + d.Luid.Value.LowPart)}, Maxine {d.MaxineCompatible}, Intel {d.IsIntel}, Qualcomm {d.IsQualcomm}, " +
            $"cheap memory {d.CheapMemoryAccess}, DirectML {d.DMLSupported}, YUY2 output {d.SupportsYUY2Output}, OpenVINO CPU {d.OpenvinoCompatibility.CpuSupported}");
    // A 4x2 BGRA frame is 2 rows of 4 pixels at 4 bytes each, 32 bytes in all. A row is 16 bytes,
    // the pitch passed below.
    byte[] pixels = new byte[4 * 2 * 4];
    for (int i = 0; i < pixels.Length; i++) pixels[i] = (byte)i;
    // The array stays pinned only inside this statement, so the overlay is made and disposed while
    // the pointer is valid.
    fixed (byte* p = pixels)
    using (VideoOverlay overlay = warp.CreateVideoOverlay((IntPtr)p, 4, 2, 16))
        Console.WriteLine("Overlay made from a 4x2 BGRA buffer");
    using (VideoPreview preview = new VideoPreview(warp, IntPtr.Zero, new VideoResolution(320, 180)))
    {
        Console.WriteLine($"Preview window {preview.WindowHandle != 0}, swap chain {preview.SwapchainResolution.Width}x{preview.SwapchainResolution.Height}");
        preview.MovePreview(10, 20, 160, 90);
        preview.DestroyPreviewWindow();
        Console.WriteLine($"Preview window after DestroyPreviewWindow: {preview.WindowHandle}");
    }
    warp.CreateVideoTransitionProcessor().Dispose();

    // Media Foundation: a camera, a video file, the processor, the monitor.
    MediaFoundation.Startup();
    StubCamera camera = new StubCamera { Name = "Made-up camera", Path = @"\\?\usb#vid_1234&pid_5678", Formats = { ("MJPG", 1920, 1080), ("YUY2", 4, 2) } };
    camera.CameraControls[3] = (100, 400, 10, 100, 2); // CameraControl_Zoom, manual
    camera.ProcAmp[0] = (-64, 64, 1, 0, 3); // VideoProcAmp_Brightness, auto and manual
    StubCamera.Registry.Add(camera);
    // Takes the first device listed, so the camera must be registered above first.
    UVCDeviceEntry entry = UVCDeviceEntry.GetDevices()[0];
    Console.WriteLine($"Camera: {entry.Name} at {entry.Path}");
    using (UVCDeviceControl control = new UVCDeviceControl(entry))
    {
        UVCPropertyRange zoom = control.GetCameraControlRange(3), brightness = control.GetVideoProcAmpRange(0);
        Console.WriteLine($"Zoom {zoom.Min}..{zoom.Max} step {zoom.Step}; brightness {brightness.Min}..{brightness.Max} auto {brightness.SupportsAuto}");
    }
    string file = Path.Combine(Path.GetTempPath(), "example-frames.bgra");
    // Two copies of the frame, 64 bytes, give each of the two ReadFrame calls below one 4x2 frame.
    File.WriteAllBytes(file, Concat(pixels, pixels));
    StubCamera.VideoFiles[file] = (4, 2);
    // Set before this reader is built and cleared after it, so only this reader plays the file and
    // the next one opens the camera.
    UVCDeviceReader.OverrideVideo = file;
    // No device is given, so the processor gets no Direct3D manager and works on memory samples.
    using (UVCDeviceReader reader = new UVCDeviceReader(entry, null))
    using (VideoProcessor processor = new VideoProcessor(null, reader.OutputWidth, reader.OutputHeight, 4, 2))
    using (VideoFrame first = reader.ReadFrame(), second = reader.ReadFrame())
    {
        byte[] mirrored = new byte[pixels.Length];
        fixed (byte* dst = mirrored)
            processor.ProcessCPU(second, (IntPtr)dst, new FrameBufferDesc(4, 2, 4, 16), 1.0, 0, 0, 0, true);
        // The first 16 bytes are the first row's four pixels.
        Console.WriteLine($"Read {reader.OutputWidth}x{reader.OutputHeight} frames from {reader.Path}; first row mirrored: {string.Join(",", mirrored[..16])}");
    }
    UVCDeviceReader.OverrideVideo = null;
    using (MFMonitor monitor = new MFMonitor())
    using (UVCDeviceReader reader = new UVCDeviceReader(entry, warp))
    {
        using VideoFrame frame = reader.ReadFrame();
        Console.WriteLine($"Camera frame {reader.OutputWidth}x{reader.OutputHeight} on GPU {frame.OnGpu}; monitor reported: {monitor.ReportAvailableEvent.WaitOne(1000)}");
    }
    using (VideoDecoder decoder = new VideoDecoder(warp))
    using (VideoEncoder encoder = new VideoEncoder())
    using (MemorySample sample = new MemorySample(4096))
    {
        encoder.SetAudioTimeOffset(1000);
        Console.WriteLine($"Decoder and encoder made; memory sample of {sample.MaxLength} bytes");
    }

    // ML models and executors.
    foreach (cnn.MLBackend backend in new[] { cnn.MLBackend.DirectML, cnn.MLBackend.OpenvinoNpu })
    {
        MLModel[] models = { new BgSegmentationModel(warp, backend, new MLOptions(false)), new FaceDetectionModel(warp, backend, new MLOptions(false)),
            new PalmDetectionModel(warp, backend, new MLOptions(true)), new HandLandmarkModel(warp, backend, new MLOptions(true)) };
        foreach (MLModel model in models)
        {
            Console.WriteLine($"{model.GetType().Name} on {backend} ({model.VideoDeviceDescription}): needs quantization {model.NeedsQuantization}");
            model.Dispose();
        }
    }
    foreach (OpenvinoDevice device in MLModel.GetOpenvinoDevices())
        Console.WriteLine($"OpenVINO device {device.Name}, integrated {device.Integrated}");
    using (BgSegmentationExecutor executor = new BgSegmentationExecutor(warp))
        Console.WriteLine("Background segmentation executor made");

    // NVIDIA effects on a 64x48 frame with a bright square, read through the library.
    byte[] frameBytes = new byte[64 * 48 * 4];
    // Sets the green byte of each BGRA pixel: 250 inside columns 20..29 and rows 10..25, 10
    // elsewhere. Pixel (25,15) falls inside and (0,0) outside; both are read back below.
    for (int y = 0; y < 48; y++)
        for (int x = 0; x < 64; x++)
            frameBytes[(y * 64 + x) * 4 + 1] = (byte)(x >= 20 && x < 30 && y >= 10 && y < 26 ? 250 : 10);
    File.WriteAllBytes(file, frameBytes);
    StubCamera.VideoFiles[file] = (64, 48);
    UVCDeviceReader.OverrideVideo = file;
    VideoResolution size = new VideoResolution(64, 48);
    using (UVCDeviceReader reader = new UVCDeviceReader(entry, warp))
    using (VideoProcessor processor = new VideoProcessor(warp, 64, 48, 64, 48))
    using (VideoTexture input = warp.CreateVideoTexture(size, VideoTextureType.Default, false))
    using (VideoTexture output = warp.CreateVideoTexture(size, VideoTextureType.Readback, false))
    using (VideoTexture mask = warp.CreateVideoTexture(size, VideoTextureType.Readback, false))
    using (NvidiaEffectManager effects = new NvidiaEffectManager())
    using (VideoFrame frame = reader.ReadFrame())
    {
        processor.ProcessGPU(frame, input);
        effects.VideoEffects.MaskEffect->Enabled = true;
        effects.SetFrameTextures(input, output, mask);
        effects.ValidateEffectsForInputFrame(64, 48);
        effects.ProcessEffects();
        NvidiaAR ar = effects.AREffects;
        Console.WriteLine($"Head box: centre {ar.HeadXCenter},{ar.HeadYCenter} size {ar.HeadWidth}x{ar.HeadHeight}; effects active {effects.AnyEffectsActive()}");
        // The offset is row 15 times the stride, plus pixel 25 times 4, plus 1 for green. The
        // download's stride is used because it may exceed 64 * 4.
        output.Download((data, stride) => Console.WriteLine($"Output pixel (25,15) green {Marshal.ReadByte(data, 15 * stride + 25 * 4 + 1)}, (0,0) green {Marshal.ReadByte(data, 1)}"));
        mask.Download((data, stride) => Console.WriteLine($"Mask pixel (0,0): {Marshal.ReadByte(data)}"));
    }
    UVCDeviceReader.OverrideVideo = null;

    // Virtual camera and microphone.
    using (VideoDriverSink sink = new VideoDriverSink())
    {
        fixed (byte* p = pixels)
        {
            // A full 32-byte frame and then a 16-byte one, so the two received lengths differ.
            sink.PushFrameBytes((IntPtr)p, pixels.Length);
            sink.PushFrameBytes((IntPtr)p, 16);
        }
        StubVirtualCamera.ChangeConnection();
        Console.WriteLine($"Virtual camera received {StubVirtualCamera.Frames.Count} frames ({StubVirtualCamera.Frames[0].Length} and {StubVirtualCamera.Frames[1].Length} bytes); connection event {sink.ConnectionEvent.WaitOne(1000)}");
    }
    using (AudioSink audio = new AudioSink())
    {
        // Each 32-byte write must not exceed the sink's package size, or Write throws.
        fixed (byte* p = pixels)
            for (int i = 0; i < 2; i++)
            {
                // Waits for the pin's signal before each package.
                audio.WaitForWriteTime();
                audio.Write((IntPtr)p, pixels.Length);
            }
        Console.WriteLine($"Virtual microphone received {StubVirtualMicrophone.Packages.Count} packages of {StubVirtualMicrophone.Packages[0].Length} bytes");
    }
    StubMicrophone mic = new StubMicrophone { Id = "made-up-mic", SampleRate = 44100 };
    StubMicrophone.Registry.Add(mic);
    using (AudioRepeater repeater = new AudioRepeater(mic.Id, 20, true))
    {
        repeater.Start();
        repeater.SetRecording(true);
        // At 2 bytes per frame, as the worker copies them, these 4 bytes are two frames.
        mic.Capture(new byte[] { 1, 2, 3, 4 });
        // 200 ms is well past the 20 ms delay, so the captured packet is due and sent before
        // Packages is read.
        Thread.Sleep(200);
        Console.WriteLine($"Repeater at {repeater.GetSampleRate()} Hz sent the microphone's audio: {StubVirtualMicrophone.Packages.Count} packages, last starts {StubVirtualMicrophone.Packages[^1][0]},{StubVirtualMicrophone.Packages[^1][1]}");
    }
    using (AudioDriverMonitor monitor = new AudioDriverMonitor())
        Console.WriteLine("Audio driver monitor opened");
    // Deleted only after the last reader that plays it has been disposed.
    File.Delete(file);
}

// Returns a new array with a's bytes followed by b's.
static byte[] Concat(byte[] a, byte[] b)
{
    byte[] all = new byte[a.Length + b.Length];
    a.CopyTo(all, 0);
    b.CopyTo(all, a.Length);
    return all;
}
