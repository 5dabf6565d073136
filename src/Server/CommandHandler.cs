using RabbitMQ.Client;

namespace SecureConnect.Server;

/// <summary>
/// Represents a method that handles a specific command.
/// </summary>
public delegate Task CommandHandler(IChannel channel, MessageContext context, byte[] data, CancellationToken cancellationToken);
