/*
 * Carries an update check's outcome: success, whether a newer version exists, its number and
 * notes.
 */
using System;

namespace ImportMediaPro.Services;

public sealed record UpdateCheck(bool Ok, bool Available, Version? Latest, string? Notes);
