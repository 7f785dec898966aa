/*
 * Holds constant slash-separated string keys for the phone state and session name.
 */
namespace PhoneControl
{
    public class STMStates
    {
        public const string PhoneState = "Phone/State";
        public const string PhoneSessionName = "Phone/Session";
    }
}
