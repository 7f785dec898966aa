/*
 * Lists the serializable phone commands; None is the zero default value.
 */
using System;

namespace PhoneControl
{
    [Serializable]
    enum PhoneCommand
    {
        None,
        CallMe,
        CallingYou,
        Decline,
        OurSessionIs
    }
}
