// Stand-in for CMCCommon's definitions: the audio property names that PhoneControl sets.
namespace CMCCommon
{
    public class CMCCommonDefs
    {
        public const string CMC_AUDIO_STREAM_CAPTURE_DEVICE = "Audio/Stream/CaptureDevice";
        public const string CMC_AUDIO_STREAM_LOOPBACK = "Audio/Stream/Loopback";
        public const string CMC_AUDIO_MIC_MUTE = "Audio/Mic/Mute";
    }
}
