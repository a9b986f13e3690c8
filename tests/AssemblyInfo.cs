using Xunit;

// The tests share fixed stand-in ports, the settings and the static dialer client.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
