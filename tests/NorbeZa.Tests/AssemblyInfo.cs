// The stand-in AutoCAD application is one per process, so the plug-in's tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
