using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UC.Common.Core;

namespace UC.Common
{
    public static class UcEnvironment
    {
        /// <summary>
        /// The host's switch that keeps the providers away from the cloud.
        /// </summary>
        public static bool NoCloudConfig { get; set; }
    }

    public interface IProvider
    {
        string Id { get; }
    }

    public interface IConfigurationProvider
    {
        IEnumerable<KeyValueItem> Items { get; }

        KeyValueItem GetOrAddItem(string key, string defaultValue = null);

        /// <summary>
        /// The tests call this again on the same provider to load the configuration a second time.
        /// </summary>
        Task InitializeConfig(LoginCredentials creds, string partnerId);

        /// <summary>
        /// Saving makes the saved values the ones DiscardChanges goes back to.
        /// </summary>
        Task SaveConfig();

        Task DiscardChanges();

        /// <summary>
        /// The tests expect one raise for each configuration notice, matched ignoring case.
        /// </summary>
        event EventHandler ConfigurationChanged;
    }

    public interface IPolicyProvider
    {
        /// <summary>
        /// May return null: the tests expect null with NoCloudConfig set, and callers guard for it.
        /// </summary>
        Task<Policy[]> GetPolicies(LoginCredentials creds, string partnerId);

        event EventHandler PoliciesChanged;
    }

    public interface INotesProvider
    {
        string Notes { get; set; }

        Task InitializeNotes(LoginCredentials creds, string partnerId);

        Task SaveNotes();
    }
}
