using Xunit;

// The tests share one set of local services and machine-wide state (the PulseAudio sinks, the
// stand-in users' MQTT topics, the static ServiceManager and Globals), so collections run one after
// another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
