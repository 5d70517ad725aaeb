// Stand-in for Plugin.StoreReview (no registry here serves it): tells the text host what the store would open.
using System;

namespace Plugin.StoreReview
{
    public static class CrossStoreReview
    {
        public static StoreReviewImplementation Current { get; } = new StoreReviewImplementation();
    }

    public class StoreReviewImplementation
    {
        public void RequestReview(bool testMode) => Console.WriteLine("[store] asks for a review");

        public void OpenStoreReviewPage(string appId) => Console.WriteLine($"[store] review page of {appId}");
    }
}
