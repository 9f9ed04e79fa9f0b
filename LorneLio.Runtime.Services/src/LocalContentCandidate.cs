/*
 * Immutable value-compared record holding one file's path, name, extension, size and last-write
 * timestamp.
 */
using System;


namespace LorneLio.Runtime.Services;

public sealed record LocalContentCandidate(
    string AbsolutePath,
    string FileName,
    string Extension,
    long Size,
    DateTimeOffset LastWriteUtc);
