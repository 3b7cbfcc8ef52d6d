// The app keeps its state in statics (Xamarin.Forms' platform, User, UserDefault, the data
// folder), so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
