/*
 * Checks that RestFetcher.CreateHttpException turns each HTTP error status into its own exception
 * type and keeps the status and body.
 */
using Shared.Communication.Rpc.Fetcher;
using Shared.Http.Exceptions;

namespace Shared.Client.Tests.Communication;

public class RestFetcherTests
{
    [Fact]
    public void EachErrorStatusBecomesItsException()
    {
        // 400 has no type of its own and maps to the base HttpException; exact types are compared,
        // so a subclass would fail.
        var expected = new Dictionary<int, Type>
        {
            [303] = typeof(HttpSeeOtherException),
            [401] = typeof(HttpUnauthorizedException),
            [402] = typeof(HttpLicenseException),
            [404] = typeof(HttpNotFoundException),
            [405] = typeof(HttpNotAllowedException),
            [406] = typeof(HttpNotAcceptableException),
            [412] = typeof(HttpPreconditionFailedException),
            [500] = typeof(HttpInternalServerError),
            [400] = typeof(HttpException)
        };

        foreach (var (status, type) in expected)
        {
            var exception = RestFetcher.CreateHttpException(status, "message", "{\"body\":1}");
            Assert.Equal(type, exception.GetType());
            Assert.Equal(status, exception.StatusCode);
            // The body is kept exactly as given.
            Assert.Equal("{\"body\":1}", exception.Body);
        }
    }
}
