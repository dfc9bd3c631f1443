namespace Device.Webex;

using UC.Common;
using UC.Common.Device;
using UC.Common.Device.Features;

/// <summary>Webex API call.</summary>
internal class WebexCall : Call
{
    /// <summary>Initializes a new instance of the <see cref="WebexCall"/> class.</summary>
    /// <param name="parent">Telephony feature device.</param>
    /// <param name="info">Call information.</param>
    protected internal WebexCall(ITelephonyFeature parent, CallUpdateInfo info)
    : base(parent, info)
    {
    }

    /// <summary>Gets the allowed actions.</summary>
    public override CallAction Actions
    {
        get
        {
            // Exclude unsupported actions
            var actions = base.Actions;
            // CallAction is a flags value, so each clear removes one bit and keeps whatever else
            // the base allows; a bit the base never set stays cleared.
            actions &= ~CallAction.ConferenceOhd;
            actions &= ~CallAction.ConferenceDrop;
            // End-and-answer is only offered while this call is dialing.
            if (this.CallState != CallState.Dialing)
            {
                actions &= ~CallAction.EndAnswer;
            }

            return actions;
        }
    }
}
