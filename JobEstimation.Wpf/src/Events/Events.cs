using Prism.Events;

namespace JobEstimation.Wpf.Events
{
    /// <summary>
    /// Sign-in failed; the payload is the message shown to the user.
    /// </summary>
    public class AuthenticationFailedEvent : PubSubEvent<string> { }

    public class AuthorizedEvent : PubSubEvent<string> { }

    /// <summary>
    /// The token was lost, for instance "Revoked" after a failed API call.
    /// </summary>
    public class UnauthorizedEvent : PubSubEvent<string> { }

    /// <summary>
    /// An estimate was saved or changed, so the lists that show estimates reload.
    /// </summary>
    public class EstimateUpdateEvent : PubSubEvent<bool> { }
}
