/*
 * Runs two NVIDIA Video Effects filters, a segmentation mask and artifact reduction, each kept in
 * a natively allocated settings record that holds its effect handle and a Ready flag.
 * InitializeEffects creates the CUDA stream and stage images on its first call. It marks both
 * records not ready whenever the frame size changes, then loads each enabled but not-ready effect
 * under that effect's own lock. ProcessFrame takes the same two locks in turn: it reduces
 * artifacts from src into dst (or copies src to dst), then segments dst into mask. Destroy holds
 * both locks while it frees everything and sets Destroyed, so later InitializeEffects calls return
 * at once.
 */
using System;
using System.Runtime.CompilerServices;

namespace CamoSupport
{
    public partial class NvidiaVideoEffects
    {
        /// <summary>Both effect records start disabled; callers enable them through the public pointers.</summary>
        private unsafe void AllocateEffects()
        {
            // DestroyEffect later frees each record with NativeMethods.Delete using this same
            // size, after destroying any effect handle stored in it.
            MaskEffect = (VideoEffectSettings*)NativeMethods.New((ulong)sizeof(VideoEffectSettings));
            ArtifactReductionEffect = (VideoEffectSettings*)NativeMethods.New((ulong)sizeof(VideoEffectSettings));
        }

        /// <summary>
        /// [CallerLineNumber] fills lineNumber with the line of the Check call, so ErrorCheck
        /// receives both the status code and where it came from.
        /// </summary>
        private void Check(NvCV_Status status, [CallerLineNumber] int lineNumber = 0)
        {
            ErrorCheck(lineNumber, (int)status);
        }

        /// <summary>
        /// Creates the stream and stage images once, then loads each enabled effect that is not
        /// ready or was loaded at another size.
        /// </summary>
        public unsafe void InitializeEffects(int width, int height)
        {
            // After Destroy the records and stream are gone, so nothing is created or loaded
            // again.
            if (Destroyed)
                return;
            // The stream slot and stage images are created only on the first call; later calls
            // reuse them.
            if (!Initialized)
            {
                VideoEffectsCudaStream = (CUstream_st**)NativeMethods.New((ulong)sizeof(CUstream_st*));
                // The stream handle is written into the native slot, which LoadEffect dereferences
                // to give each effect the same stream and ProcessFrame uses for its copy.
                Check(NativeMethods.NvVFX_CudaStreamCreate(VideoEffectsCudaStream));
                StageImg = (NvCVImage*)NativeMethods.New((ulong)sizeof(NvCVImage));
                MaskStageImg = (NvCVImage*)NativeMethods.New((ulong)sizeof(NvCVImage));
                Initialized = true;
            }
            // A size change forces both effects to reload, because LoadEffect sets their maximum
            // input width and height from SetWidth and SetHeight; going from 1280x720 to 1920x1080
            // marks both records not ready before the loads below.
            if (!ResolutionSet || width != SetWidth || height != SetHeight)
            {
                Module1.MarkNotReady(MaskEffect);
                Module1.MarkNotReady(ArtifactReductionEffect);
                SetWidth = width;
                SetHeight = height;
                ResolutionSet = true;
            }
            // Each load holds the lock that ProcessFrame holds while running that effect, so a
            // load and a run of the same effect do not overlap.
            lock (BackgroundSegmentationFrameLock)
            {
                LoadEffect(MaskEffect, NativeMethods.NVVFX_FX_GREEN_SCREEN);
            }
            lock (DenoisingFrameLock)
            {
                LoadEffect(ArtifactReductionEffect, NativeMethods.NVVFX_FX_ARTIFACT_REDUCTION);
            }
            // Keeps this object reachable until the native calls above have finished with its
            // fields.
            GC.KeepAlive(this);
        }

        private unsafe void LoadEffect(VideoEffectSettings* effect, string selector)
        {
            // Only an effect that is enabled and not yet ready is loaded; a ready or disabled one
            // is left as it is.
            if (!Module1.IsEnabledButNotReady(effect))
                return;
            // The handle is created once and reused on later reloads, such as after a size change,
            // where only the parameters and the load are redone.
            if (effect->Handle == null)
                Check(NativeMethods.NvVFX_CreateEffect(selector, &effect->Handle));
            NvVFX_Object* handle = effect->Handle;
            // If creation left no handle, nothing is loaded and Ready keeps its previous value.
            if (handle == null)
                return;
            Check(NativeMethods.NvVFX_SetCudaStream(handle, NativeMethods.NVVFX_CUDA_STREAM, *VideoEffectsCudaStream));
            Check(NativeMethods.NvVFX_SetU32(handle, NativeMethods.NVVFX_MAX_INPUT_WIDTH, (uint)SetWidth));
            Check(NativeMethods.NvVFX_SetU32(handle, NativeMethods.NVVFX_MAX_INPUT_HEIGHT, (uint)SetHeight));
            // Artifact reduction takes a strength; segmentation takes a mode, 0 when
            // UseHighQualitySegmentation is set and 1 otherwise.
            if (effect == ArtifactReductionEffect)
                Check(NativeMethods.NvVFX_SetF32(handle, NativeMethods.NVVFX_STRENGTH, EffectStrength));
            else
                Check(NativeMethods.NvVFX_SetU32(handle, NativeMethods.NVVFX_MODE, UseHighQualitySegmentation ? 0u : 1u));
            NvCV_Status status = NativeMethods.NvVFX_Load(handle);
            Check(status);
            // Ready is true only when the load succeeded; Check has already been given the same
            // status.
            effect->Ready = status == NvCV_Status.NVCV_SUCCESS;
        }

        /// <summary>
        /// Being enabled is not enough: the effect's last load must also have succeeded.
        /// </summary>
        private static unsafe bool Runs(VideoEffectSettings* effect) => Module1.IsEnabled(effect) && effect->Ready;

        /// <summary>
        /// Artifact reduction (or a plain copy) from src to dst, then the segmentation mask of dst,
        /// each under its frame lock.
        /// </summary>
        public unsafe void ProcessFrame(NvCVImage* src, NvCVImage* dst, NvCVImage* mask)
        {
            // The stream is read once; if InitializeEffects has not yet created the slot, the copy
            // gets a null stream.
            CUstream_st* stream = VideoEffectsCudaStream == null ? null : *VideoEffectsCudaStream;
            lock (DenoisingFrameLock)
            {
                // dst is filled in either branch, by the effect or by a transfer from src through
                // StageImg, so the mask step below reads a complete frame.
                if (Runs(ArtifactReductionEffect))
                {
                    Check(NativeMethods.NvVFX_SetImage(ArtifactReductionEffect->Handle, NativeMethods.NVVFX_INPUT_IMAGE, src));
                    Check(NativeMethods.NvVFX_SetImage(ArtifactReductionEffect->Handle, NativeMethods.NVVFX_OUTPUT_IMAGE, dst));
                    Check(NativeMethods.NvVFX_Run(ArtifactReductionEffect->Handle, 0));
                }
                else
                {
                    Check(Module1.NvCVImage_Transfer(src, dst, 1f, stream, StageImg));
                }
            }
            // Segmentation reads dst, the artifact-reduced frame, not src; a null mask skips it.
            lock (BackgroundSegmentationFrameLock)
            {
                if (mask != null && Runs(MaskEffect))
                {
                    Check(NativeMethods.NvVFX_SetImage(MaskEffect->Handle, NativeMethods.NVVFX_INPUT_IMAGE, dst));
                    Check(NativeMethods.NvVFX_SetImage(MaskEffect->Handle, NativeMethods.NVVFX_OUTPUT_IMAGE, mask));
                    Check(NativeMethods.NvVFX_Run(MaskEffect->Handle, 0));
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// U1 marshals the result as a single byte across the native boundary.
        /// </summary>
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        public unsafe bool AnyEffectEnabled()
        {
            // Unlike Runs, this ignores whether an effect has loaded; enabling one is enough.
            return Module1.IsEnabled(MaskEffect) || Module1.IsEnabled(ArtifactReductionEffect);
        }

        /// <summary>Effects, their records, the stage images and the stream, once.</summary>
        private unsafe void Destroy()
        {
            // Both locks are held so that no load or frame uses the effects while they are freed;
            // the Destroyed check inside them makes a second call return before anything is freed
            // twice.
            lock (BackgroundSegmentationFrameLock)
            {
                lock (DenoisingFrameLock)
                {
                    if (Destroyed)
                        return;
                    Destroyed = true;
                    DestroyEffect(MaskEffect);
                    DestroyEffect(ArtifactReductionEffect);
                    MaskEffect = null;
                    ArtifactReductionEffect = null;
                    FreeImage(StageImg);
                    FreeImage(MaskStageImg);
                    StageImg = null;
                    MaskStageImg = null;
                    // The stream slot exists only if InitializeEffects ran; otherwise there is no
                    // stream to destroy.
                    if (VideoEffectsCudaStream != null)
                    {
                        // The stream is destroyed before its slot is freed, since its handle is
                        // read from the slot.
                        Module1.NvVFX_CudaStreamDestroy(*VideoEffectsCudaStream);
                        NativeMethods.Delete(VideoEffectsCudaStream, (ulong)sizeof(CUstream_st*));
                        VideoEffectsCudaStream = null;
                    }
                }
            }
        }

        private static unsafe void DestroyEffect(VideoEffectSettings* effect)
        {
            // A null record is ignored; a record whose effect was never created is freed without
            // an effect destroy call.
            if (effect == null)
                return;
            if (effect->Handle != null)
                NativeMethods.NvVFX_DestroyEffect(effect->Handle);
            NativeMethods.Delete(effect, (ulong)sizeof(VideoEffectSettings));
        }

        private static unsafe void FreeImage(NvCVImage* image)
        {
            if (image == null)
                return;
            // The image's pixel buffer is released before the struct holding it is freed.
            Module1.NvCVImage_Dealloc(image);
            NativeMethods.Delete(image, (ulong)sizeof(NvCVImage));
        }
    }
}
