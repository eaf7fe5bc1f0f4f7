/*
 * Pairs a version string with a release-page Uri as one immutable value.
 */
using System;
using System.Net.Http;
using System.Text.Json;

namespace WinSightCs.Services;

public sealed record UpdateCheckResult(string Version, Uri ReleasePage);
