/*
 * Immutable positional records that carry job listings and application entries as plain values,
 * with no behavior of their own.
 */
using System;

namespace Bratafen.HireRemote.Models;

/// <summary>
/// Holds every IncomingJob field plus Id, AddedAt, ExpiresAt and the security score and label.
/// </summary>
public sealed record JobItem(
    long Id,
    string ExternalId,
    string Source,
    string Title,
    string Company,
    string Category,
    string Location,
    string Description,
    string Url,
    DateTimeOffset? PublishedAt,
    DateTimeOffset AddedAt,
    DateTimeOffset ExpiresAt,
    int SecurityScore,
    string SecurityLabel,
    string Tags);

public sealed record IncomingJob(
    string ExternalId,
    string Source,
    string Title,
    string Company,
    string Category,
    string Location,
    string Description,
    string Url,
    DateTimeOffset? PublishedAt,
    string Tags);

/// <summary>
/// JobId is nullable, so an application entry can exist with no job linked to it.
/// </summary>
public sealed record ApplicationItem(long Id, long? JobId, string Title, string Company, string Url, DateTimeOffset FirstOpenedAt, DateTimeOffset LastOpenedAt, string Status, string Notes);
