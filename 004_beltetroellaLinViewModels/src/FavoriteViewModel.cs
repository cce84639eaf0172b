/*
 * Keeps an observable list of favorite servers in step with two sources: user toggles through
 * ToggleStateCommand and ServersLoadedMessage broadcasts from the messenger. Initialize must be
 * called before broadcasts are handled; until then only toggles change the list. Both paths match
 * servers by a string key compared case-insensitively, so two object instances of one server are
 * not listed twice. After each change IsServersVisible reflects whether the list has any items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace beltetro.ellaLin.ViewModels;

public class FavoriteViewModel : ObservableObject
{
   /// <summary>
   /// Gets the collection of user's favorite servers.
   /// </summary>
   public ObservableCollection<Server> FavoriteServers { get; } = new();

   public FavoriteViewModel()
   {
      // Null or non-Server arguments reach ToggleStateExecute, which ignores them.
      ToggleStateCommand = new RelayCommand<BaseServer>(ToggleStateExecute);
   }

   /// <summary>
   /// Command to toggle the favorite state of a server.
   /// </summary>
   public IRelayCommand<BaseServer> ToggleStateCommand { get; }

   private bool _isServersVisible;

   /// <summary>
   /// Gets or sets whether the favorite section should be visible in the UI.
   /// </summary>
   public bool IsServersVisible
   {
      get => _isServersVisible;
      set => SetProperty(ref _isServersVisible, value);
   }

   private Debouncer _toggleStateDebouncer = new Debouncer(500);

   /// <summary>
   /// Subscribes to notifications about loaded servers.
   /// </summary>
   public void Initialize()
   {
      // The messenger allows one handler per recipient and message type, so a second call on the
      // same instance throws.
      WeakReferenceMessenger.Default.Register<ServersLoadedMessage>(this, OnServersLoaded);
   }

   /// <summary>
   /// Updates the favorite state of the server and manages the visibility of favorite items.
   /// </summary>
   /// <param name="baseServer">The server to update.</param>
   private void ToggleStateExecute(BaseServer? baseServer)
   {
      if (baseServer is not Server server)
      {
         return;
      }

      // Fills CountryServer only when it is unset, using the first source entry whose country code
      // matches, ignoring case.
      server.CountryServer ??= ServiceLocator.ServersService.ServersSource.FirstOrDefault(s => s.CountryCode?.Equals(server.CountryCode, StringComparison.OrdinalIgnoreCase) == true)!;
      server.IsFavorite = !server.IsFavorite;

      // Matching by key rather than by reference finds the instance actually stored in the list,
      // even when the toggled object is a different copy.
      var existingFavorite = FavoriteServers.FirstOrDefault(favoriteServer => IsSameServer(favoriteServer, server));

      if (server.IsFavorite)
      {
         if (existingFavorite == null)
         {
            FavoriteServers.Add(server);
         }
      }
      else if (existingFavorite != null)
      {
         FavoriteServers.Remove(existingFavorite);
      }

      IsServersVisible = FavoriteServers.Any();

      // Only servers with an id are persisted; a server keyed by the fallback changes in memory
      // only.
      if (server.Id is { } serverId)
      {
         ServiceLocator.ServersRepository.UpdateServerFavoriteAsync(serverId, server.IsFavorite);
      }
   }

   /// <summary>
   /// Handles the event when servers are loaded.
   /// </summary>
   /// <param name="recipient">The recipient of the message.</param>
   /// <param name="message">The message containing loaded server data.</param>
   private void OnServersLoaded(object recipient, ServersLoadedMessage message)
   {
      if (message.Servers is null)
      {
         return;
      }

      ProviderLocator.SynchronizationContextProvider.Run(() =>
      {
         var favoriteServers = new List<Server>();

         foreach (var countryServer in message.Servers)
         {
            if (countryServer.Servers is null)
            {
               continue;
            }

            foreach (var server in countryServer.Servers.Where(server => server.IsFavorite))
            {
               server.CountryServer ??= countryServer;
               favoriteServers.Add(server);
            }
         }

         // Reconciles in place rather than clearing: with keys A and B listed and B and C favored
         // in the message, A is removed, the existing B instance stays, and C is appended.
         var updatedFavoriteServerKeys = favoriteServers
            .Select(GetServerKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

         // ToList takes a snapshot so that removing items does not alter the collection being
         // enumerated.
         foreach (var server in FavoriteServers.ToList().Where(server => !updatedFavoriteServerKeys.Contains(GetServerKey(server))))
         {
            FavoriteServers.Remove(server);
         }

         var existingFavoriteServerKeys = FavoriteServers
            .Select(GetServerKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

         // HashSet.Add returns false for keys already present, so this skips servers already
         // listed and drops duplicates within the incoming list.
         foreach (var server in favoriteServers.Where(server => existingFavoriteServerKeys.Add(GetServerKey(server))))
         {
            FavoriteServers.Add(server);
         }

         IsServersVisible = FavoriteServers.Any();
      });
   }

   private static bool IsSameServer(Server leftServer, Server rightServer)
   {
      return string.Equals(GetServerKey(leftServer), GetServerKey(rightServer), StringComparison.OrdinalIgnoreCase);
   }

   private static string GetServerKey(Server server)
   {
      if (server.Id is int serverId)
      {
         return $"id:{serverId}";
      }

      // For a server with no Id, CountryCode "de", NameEn "Berlin" and null NameRu and LanIp, the
      // key is "fallback:de:Berlin::".
      return $"fallback:{server.CountryCode ?? string.Empty}:{server.NameEn ?? string.Empty}:{server.NameRu ?? string.Empty}:{server.LanIp ?? string.Empty}";
   }
}
