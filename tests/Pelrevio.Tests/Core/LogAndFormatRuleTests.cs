/*
 * Checks four small rules around logging and parsing. A log event serialized without its exception
 * still carries the inner exception's message, and logging before sign-in leaves the chosen region
 * alone. A JSON number read as text keeps its point under a comma culture, and a query string with
 * a segment that has no value still parses.
 */
using System.Globalization;
using System.Text.Json;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Services;
using Pelrevio.Core.Utilities;
using Pelrevio.Core.Utilities.Converters;
using Xunit;

namespace Pelrevio.Tests.Core;

public class LogAndFormatRuleTests
{
    [Fact]
    public void ALogEventWithoutItsExceptionStillWritesTheInnerOne()
    {
        // A real thrown chain is built, so the outer exception holds an inner one.
        Exception thrown = null;
        try
        {
            try { throw new InvalidOperationException("inner"); }
            catch (Exception inner) { throw new Exception("outer", inner); }
        }
        catch (Exception ex) { thrown = ex; }

        var json = new LogEvent { Message = "sync", FullException = thrown }.ToJsonWithoutException();

        Assert.Contains("\"inner\"", json);
    }

    [Fact]
    public void AnErrorLoggedBeforeSignInLeavesTheChosenRegion()
    {
        TestDevice.Install();
        var regionChanged = false;
        // Both services are fakes. The environment fake notes any SetRegionAsync call and answers
        // null.
        ServiceContainer.Register("authenticationService", SyncRuleTests.Fake<IAuthenticationService>());
        ServiceContainer.Register("environmentService", SyncRuleTests.Fake<IEnvironmentService>((m, _) =>
        {
            regionChanged |= m.Name == "SetRegionAsync";
            return null;
        }));

        new Logger().WriteLog("no session yet");

        Assert.False(regionChanged);
    }

    [Fact]
    public void AFractionalNumberReadAsTextKeepsItsPointInAnyCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // A copy of the invariant culture with a comma as the decimal separator becomes the
        // current culture. Under it, a conversion bound to the culture would give "2,5".
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        CultureInfo.CurrentCulture = comma;
        try
        {
            var reader = new Utf8JsonReader("2.5"u8);
            reader.Read();

            Assert.Equal("2.5", new AutoNumberToStringConverter().Read(ref reader, typeof(string), new JsonSerializerOptions()));
        }
        finally
        {
            // The original culture is restored in finally so that later tests are unaffected.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void AQueryWithASegmentWithoutAValueStillParses()
    {
        // "flag" has no "=", and the trailing "&" leaves an empty segment. Only code survives, so
        // Single sees one key.
        var query = Pelrevio.Core.HttpUtility.ParseQueryString("?code=a1b2&flag&");

        Assert.Equal("a1b2", query["code"]);
        Assert.Single(query);
    }
}
