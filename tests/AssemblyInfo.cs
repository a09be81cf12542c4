using Xunit;

// The engine's scene, the light registry and AssetManager are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
