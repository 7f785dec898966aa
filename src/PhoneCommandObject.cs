using System;

namespace PhoneControl
{
    /// <summary>
    /// What one phone sends another through the state manager: a command and its argument.
    /// </summary>
    [Serializable]
    class PhoneCommandObject
    {
        public PhoneCommand command;
        public string arg;

        public PhoneCommandObject( PhoneCommand command, string arg )
        {
            this.command = command;
            this.arg = arg;
        }
    }
}
