/*
 * Reaches a non-public ClientDiagnostics type by reflection. The constructor creates an instance
 * of Azure.Core.Pipeline.ClientDiagnostics from the assembly that defines TokenCredentialOptions
 * and looks up three public instance methods once. Each wrapper then invokes its cached MethodInfo
 * on that instance, with the arguments packed in order, and casts the result. Any creation or
 * lookup failure throws InvalidOperationException from the constructor, so a constructed object
 * always holds non-null fields.
 */
using Azure;
using Azure.Core;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace Quabelix.Azure.Core
{
    public class ClientDiagnostics
    {
        /// <summary>
        /// This field is typed as object because the type isn't referenced at compile time. Every
        /// call goes through the MethodInfo fields below.
        /// </summary>
        private readonly object clientDiagnostics;
        private readonly MethodInfo createRequestFailedExceptionAsync;
        private readonly MethodInfo createRequestFailedException;
        private readonly MethodInfo createRequestFailedMessageAsync;

        public ClientDiagnostics(ClientOptions options)
        {
            try
            {
                // NonPublic binding lets a non-public constructor match, and the single options
                // argument selects that constructor. If the type isn't found, CreateInstance
                // returns null, which the ?? turns into InvalidOperationException.
                clientDiagnostics = typeof(global::Azure.Identity.TokenCredentialOptions).Assembly.CreateInstance(
                    typeName: "Azure.Core.Pipeline.ClientDiagnostics",
                    ignoreCase: false,
                    bindingAttr: BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    binder: null,
                    args: new object[] { options },
                    culture: null,
                    activationAttributes: null)
                    ?? throw new InvalidOperationException("Unable to create ClientDiagnostics.");

                var type = clientDiagnostics.GetType();
                // A lookup by name alone throws AmbiguousMatchException if the type has overloads
                // of that name; the catch below wraps it.
                createRequestFailedExceptionAsync = type.GetMethod(
                    name: "CreateRequestFailedExceptionAsync",
                    BindingFlags.Public | BindingFlags.Instance)
                    ?? throw new InvalidOperationException("Unable to create ClientDiagnostics.");
                createRequestFailedException = type.GetMethod(
                    name: "CreateRequestFailedException",
                    BindingFlags.Public | BindingFlags.Instance)
                    ?? throw new InvalidOperationException("Unable to create ClientDiagnostics.");
                createRequestFailedMessageAsync = type.GetMethod(
                    name: "CreateRequestFailedMessageAsync",
                    BindingFlags.Public | BindingFlags.Instance)
                    ?? throw new InvalidOperationException("Unable to create ClientDiagnostics.");
            }
            catch (Exception e) when (!(e is InvalidOperationException))
            {
                // The filter lets the InvalidOperationExceptions thrown above pass through as they
                // are. Other reflection errors, such as MissingMethodException for a constructor
                // that doesn't match, are wrapped with the same message.
                throw new InvalidOperationException("Unable to create ClientDiagnostics.", e);
            }
        }

        /// <summary>
        /// Runs :code:`CreateRequestFailedExceptionAsync`.
        /// </summary>
        public ValueTask<RequestFailedException> CreateRequestFailedExceptionAsync(
            Response response,
            string message = null,
            string errorCode = null,
            IDictionary<string, string> additionalInfo = null,
            Exception innerException = null)
        {
            // Invoke does not fill in optional parameters, so all five arguments are always passed
            // in the target's order, nulls included. The cast unboxes and needs the exact
            // ValueTask type. An exception thrown inside the target arrives wrapped in
            // TargetInvocationException.
            return (ValueTask<RequestFailedException>)createRequestFailedExceptionAsync.Invoke(
                clientDiagnostics,
                new object[] { response, message, errorCode, additionalInfo, innerException });
        }

        /// <summary>
        /// Runs :code:`CreateRequestFailedException`.
        /// </summary>
        public RequestFailedException CreateRequestFailedException(
            Response response,
            string message = null,
            string errorCode = null,
            IDictionary<string, string> additionalInfo = null,
            Exception innerException = null)
        {
            // This call works like the async wrapper above, but the result is a reference cast, so
            // a null result passes through.
            return (RequestFailedException)createRequestFailedException.Invoke(
                clientDiagnostics,
                new object[] { response, message, errorCode, additionalInfo, innerException });
        }

        /// <summary>
        /// Runs :code:`CreateRequestFailedMessageAsync`.
        /// </summary>
        public ValueTask<string> CreateRequestFailedMessageAsync(
            Response response,
            string message,
            string errorCode,
            IDictionary<string, string> additionalInfo,
            bool async)
        {
            // Unlike the other wrappers, every parameter here is required. The bool is boxed into
            // the argument array, and the cast again needs an exact ValueTask<string>.
            return (ValueTask<string>)createRequestFailedMessageAsync.Invoke(
                clientDiagnostics,
                new object[] { response, message, errorCode, additionalInfo, async });
        }
    }
}
