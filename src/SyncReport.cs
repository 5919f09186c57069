/*
 * Groups an elapsed time with two RuleCheckResult values, one for IpSet and one for IpTables.
 */
using System;

internal sealed class SyncReport {
    public SyncReport() {
    }

    public TimeSpan ElapsedTime {
        get;
        set;
    }

    public RuleCheckResult IpSetResult {
        get;
        set;
    }

    public RuleCheckResult IpTablesResult {
        get;
        set;
    }
}
