/*
 * Two immutable data records: one holds license activation status, optional expiry and key hint;
 * the other holds a scored security assessment of a host.
 */
using System;
using System.Collections.Generic;

namespace Bratafen.HireRemote.Models;

public sealed record LicenseState(
    bool IsActivated,
    string Status,
    DateTimeOffset? ExpiresAt,
    string KeyHint
);

public sealed record SecurityAssessment(
    int Score,
    string Label,
    bool IsHttps,
    string Host,
    string Summary,
    IReadOnlyList<string> Checks
);
