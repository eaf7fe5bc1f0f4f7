/*
 * Holds an available update's version string and the address of its release page.
 */
using System.Text.Json;
using System.Net.Http;

namespace At.Dorsazo.WinSight.Services
{
    public sealed record UpdateCheckResult(string Version, Uri ReleasePage);
}
