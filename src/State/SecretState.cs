/*
 * Keeps the user's sign-in data in its own settings collection. The session and the migration flag
 * are written encrypted for the current Windows user and decrypted on read, while the email is
 * kept as plain text.
 */
using WellaVik.Models;

namespace WellaVik.State
{
    public class SecretState : State
    {
        public static SecretState Instance { get; private set; }
        public SecretState(string collectionName) : base(collectionName)
        {
        }

        /// <summary>
        /// Reading before a value is written gives false.
        /// </summary>
        public bool IsAccountMigrated
        {
            get { return GetValue<bool>(nameof(IsAccountMigrated), true); }
            set { SetValue(nameof(IsAccountMigrated), value, true); }
        }

        /// <summary>
        /// Each read decrypts the stored text and deserializes a new Session from it, and a missing
        /// value reads as null.
        /// </summary>
        public Session Session
        {
            get { return GetValue<Session>(nameof(Session), true); }
            set { SetValue(nameof(Session), value, true); }
        }

        public string UserEmail
        {
            get { return GetValue<string>(nameof(UserEmail)); }
            set { SetValue(nameof(UserEmail), value); }
        }

        public static void Initialize()
        {
            Instance = new SecretState("WellaVik.SecretState");
        }
    }
}
