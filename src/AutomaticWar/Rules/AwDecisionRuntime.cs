/*
 * Per-session decision bookkeeping: execution records keyed by a ulong, minutes keyed by progress
 * key, and request records keyed by a ulong. These sit alongside the catalogue revision, the start
 * minute and an invocation epoch. Clone builds a copy with new execution and request objects, so
 * changing counts or Applied flags on the copy leaves the original's records as they were.
 */
namespace AutomaticWar.Rules;

public sealed class AwDecisionExecution
{
    public int Count;
    public long Minute;
}

public sealed class AwDecisionRequestRecord
{
    public uint RequestId;
    public ushort CountryId;
    public int DecisionId;
    public bool Applied;
}

public sealed class AwDecisionSession
{
    public int CatalogueRevision;
    public long StartedMinute;
    public ulong InvocationEpoch;
    /// <summary>
    /// Sorted dictionaries enumerate in key order, so Clone fills the copy in that order. Readonly
    /// fixes only the reference, and the contents can still change.
    /// </summary>
    public readonly SortedDictionary<ulong, AwDecisionExecution> Executions = [];
    public readonly SortedDictionary<AwFormationProgressKey, long> Since = [];
    public readonly SortedDictionary<ulong, AwDecisionRequestRecord> Requests = [];

    public AwDecisionSession Clone()
    {
        var session = new AwDecisionSession
        {
            CatalogueRevision = CatalogueRevision,
            StartedMinute = StartedMinute,
            InvocationEpoch = InvocationEpoch
        };
        foreach (var item in Executions)
            session.Executions.Add(item.Key, new AwDecisionExecution { Count = item.Value.Count, Minute = item.Value.Minute });
        foreach (var item in Since) session.Since.Add(item.Key, item.Value);
        foreach (var item in Requests) session.Requests.Add(item.Key, new AwDecisionRequestRecord
        {
            RequestId = item.Value.RequestId,
            CountryId = item.Value.CountryId,
            DecisionId = item.Value.DecisionId,
            Applied = item.Value.Applied
        });
        return session;
    }
}
