// Tests change process-wide environment variables, so none of them run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
