// Stand-in for DarkTonic Master Audio (Unity asset): the custom event group that ICustomEventReceiver lists.
namespace DarkTonic.MasterAudio
{
    public class AudioEventGroup
    {
    }
}
