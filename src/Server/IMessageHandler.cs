namespace SecureConnect.Server;

/// <summary>
/// Interface for handling typed messages.
/// </summary>
/// <typeparam name="TRequest">The type of request message.</typeparam>
/// <typeparam name="TResponse">The type of response message.</typeparam>
public interface IMessageHandler<TRequest, TResponse>
{
    /// <summary>
    /// Handles a typed message.
    /// </summary>
    /// <param name="request">The request message.</param>
    /// <param name="context">The message context.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The response message.</returns>
    Task<TResponse> HandleAsync(TRequest request, MessageContext context, CancellationToken cancellationToken = default);
}
