using System.Collections.Generic;

namespace UC.Common.Core
{
    public class LoginCredentials
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public AccessToken AccessToken { get; set; }
    }

    public class AccessToken
    {
        public string Value { get; set; }
    }

    public class Policy
    {
        public string Id { get; set; }

        public ControlledFeature PolicyFeature { get; set; }

        public string Name { get; set; }

        public bool IsActive { get; set; }
    }

    public enum ControlledFeature
    {
        /// <summary>
        /// Policy ids are matched to these names, so renaming a member changes which ids are
        /// recognized.
        /// </summary>
        Configuration, CRM, CRMPlus, Login, API, Bluetooth, Busylight, CustomEvents, ScreenRead, AddressBook,
        CallHistory, Features, Password, Presence, Toolbar, Acd, AcdAgentState, AcdCallOutcome, AcdOutgoingNumber,
        Conference, OthersCalls, Photos, OwnPhoto, CloudContacts, CCPrivateRead, CCPrivateWrite, CCSharedRead,
        CCSharedWrite, CRMNewContact, CRMActivity
    }

    /// <summary>
    /// A setting whose edited Value is kept apart from the committed one until it is committed or discarded.
    /// </summary>
    public class KeyValueItem
    {
        private string _committedValue;

        public KeyValueItem(string key, string value)
        {
            Key = key;
            // Both start equal, so a new item has nothing to discard.
            Value = _committedValue = value;
        }

        public string Key { get; }

        public string Value { get; set; }

        public void Commit() => _committedValue = Value;

        /// <summary>
        /// Before any Commit, this returns to the value given to the constructor.
        /// </summary>
        public void Discard() => Value = _committedValue;
    }

    public class KeyValueItemDictionary : Dictionary<string, KeyValueItem>
    {
        /// <summary>
        /// defaultValue applies only to a new key; an existing item keeps its Value.
        /// </summary>
        public KeyValueItem GetOrAddItem(string key, string defaultValue = null)
        {
            if (!TryGetValue(key, out var item))
            {
                item = new KeyValueItem(key, defaultValue);
                this[key] = item;
            }
            return item;
        }

        public void AddRange(IEnumerable<KeyValuePair<string, KeyValueItem>> items)
        {
            foreach (var pair in items)
            {
                // A repeated key overwrites the earlier item instead of throwing as Add would.
                this[pair.Key] = pair.Value;
            }
        }

        public void CommitChanges()
        {
            foreach (var item in Values)
            {
                item.Commit();
            }
        }

        /// <summary>
        /// Only values are reset; items added since the last commit stay in the dictionary.
        /// </summary>
        public void DiscardChanges()
        {
            foreach (var item in Values)
            {
                item.Discard();
            }
        }
    }
}
