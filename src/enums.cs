/*
 * Declares enums for main mode, commands, control kinds and call states; MainState defaults to
 * Enabled, the others to None.
 */
namespace PhoneControl
{
    public enum MainState
    { Enabled, Disabled, Paused }

    public enum CommandType
    { None, Disable, Enable, Pause }

    public enum ControlType
    { None, ButtonCall, ButtonDecline, RingingIcon, InACallIcon }

    public enum PhoneState
    { None, Calling, Ringing, SetupCall, WaitSetupCall, InACall }
}
