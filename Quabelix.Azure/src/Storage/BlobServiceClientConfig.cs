/*
 * Settings for building a BlobServiceClient: a required authentication plus optional retry options
 * and HTTP handler. BlobServiceClientFactory applies these to the blob client only, and null
 * optional values leave SDK defaults.
 */
using Quabelix.Azure.Core;
using System;
using System.Net.Http;

namespace Quabelix.Azure.Storage
{
    public class BlobServiceClientConfig
    {
        public BlobServiceClientConfig(BlobServiceAuthentication authentication, RetryOptions? retryOptions = null,
            HttpMessageHandler? httpMessageHandler = null)
        {
            Authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));

            RetryOptions = retryOptions;
            HttpMessageHandler = httpMessageHandler;
        }

        public BlobServiceAuthentication Authentication { get; }

        public RetryOptions? RetryOptions { get; }

        public HttpMessageHandler? HttpMessageHandler { get; }
    }
}
