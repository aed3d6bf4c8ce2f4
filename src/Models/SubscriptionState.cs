/*
 * Subscription lifecycle, with requested states between not subscribed and subscribed.
 */
namespace FenriTra.App.Models;

public enum SubscriptionState
{
    Unknown = 0,
    NotSubscribed = 1,
    SubscriptionRequested = 2,
    Subscribed = 3,
    UnsubscribeRequested = 4
}
