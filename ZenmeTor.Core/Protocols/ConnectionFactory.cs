/*
 * Routes a saved connection to the one provider registered for its protocol. The constructor
 * indexes the providers by protocol once. CreateSession then looks up that provider, has it
 * deserialize the stored settings JSON, and has it build the session from those settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenmeTor.Core.Models;
using ZenmeTor.Core.Sessions;

namespace ZenmeTor.Core.Protocols;

/// <summary>Aiguille une connexion vers le fournisseur de son protocole.</summary>
public sealed class ConnectionFactory : IConnectionFactory
{
    private readonly Dictionary<ProtocolType, IConnectionProvider> _providers;

    public ConnectionFactory(IEnumerable<IConnectionProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        _providers = new Dictionary<ProtocolType, IConnectionProvider>();
        foreach (var provider in providers)
        {
            // A second provider for the same protocol stops construction instead of replacing the
            // first one.
            if (!_providers.TryAdd(provider.Protocol, provider))
            {
                throw new InvalidOperationException(
                    $"Plusieurs fournisseurs sont enregistrés pour le protocole {provider.Protocol}.");
            }
        }

        // The key set is fixed after construction, so it is sorted once; registering Vnc then Rdp
        // yields Rdp, Vnc.
        SupportedProtocols = _providers.Keys.Order().ToList().AsReadOnly();
    }

    /// <inheritdoc />
    public IReadOnlyCollection<ProtocolType> SupportedProtocols { get; }

    /// <inheritdoc />
    public bool IsSupported(ProtocolType protocol) => _providers.ContainsKey(protocol);

    /// <inheritdoc />
    public IConnectionProvider GetProvider(ProtocolType protocol)
    {
        if (!_providers.TryGetValue(protocol, out var provider))
        {
            throw new ProtocolNotSupportedException(protocol);
        }

        return provider;
    }

    /// <inheritdoc />
    public IConnectionSession CreateSession(ConnectionEntry connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var provider = GetProvider(connection.Protocol);
        // A null JSON value is passed straight to the provider, which decides what settings it
        // gives.
        var settings = provider.DeserializeSettings(connection.ProtocolSettingsJson);
        return provider.CreateSession(connection, settings);
    }
}
