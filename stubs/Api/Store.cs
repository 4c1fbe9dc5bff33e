// Plain stand-in for the game's web API: the in-memory records it keeps (no database).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Api
{
    public sealed class User
    {
        public string UserName, Email, Password;
        public bool Confirmed, Banned, Admin;
    }

    /// <summary>An emailed code; Purpose is "confirm", "reset" or "change" (a new email for UserName).</summary>
    public sealed class PendingCode
    {
        public string Email, Code, Purpose, UserName;
    }

    public sealed class Session
    {
        public string Token, UserName;
        public DateTime Expiration;
    }

    public sealed class Level
    {
        public string Id, Name, Content, OwnerName;
        public int StepNumber;
        public readonly Dictionary<string, int> Ratings = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>All records. The server changes them only inside lock (Sync); read them the same way.</summary>
    public sealed class Store
    {
        public readonly object Sync = new object();
        public readonly HashSet<string> Admins;
        public readonly List<User> Users = new List<User>();
        public readonly Dictionary<string, PendingCode> Codes = new Dictionary<string, PendingCode>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Session> Tokens = new Dictionary<string, Session>();
        public readonly List<Level> Levels = new List<Level>();

        public Store(IEnumerable<string> admins = null)
        {
            Admins = new HashSet<string>(admins ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }

        public static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        public User FindUser(string name) => Users.FirstOrDefault(u => Same(u.UserName, name?.Trim()));
        public User FindByEmail(string email) => Users.FirstOrDefault(u => Same(u.Email, email?.Trim()));
        public Level FindLevel(string id) => Levels.FirstOrDefault(l => l.Id == id);

        /// <summary>The user of an unexpired token, while that user exists and is not banned.</summary>
        public User UserOf(string token)
        {
            if (token == null || !Tokens.TryGetValue(token, out Session s) || s.Expiration <= DateTime.UtcNow) return null;
            User u = FindUser(s.UserName);
            return u == null || u.Banned ? null : u;
        }

        public Session NewToken(User user)
        {
            var s = new Session { Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), UserName = user.UserName, Expiration = DateTime.UtcNow.AddHours(1) };
            Tokens[s.Token] = s;
            return s;
        }

        /// <summary>Ends the user's tokens; with remove, also the account and its pending codes.</summary>
        public void DropUser(User user, bool remove)
        {
            Tokens.Where(p => Same(p.Value.UserName, user.UserName)).Select(p => p.Key).ToList().ForEach(t => Tokens.Remove(t));
            if (remove)
            {
                Users.Remove(user);
                Codes.Where(p => Same(p.Value.UserName, user.UserName)).Select(p => p.Key).ToList().ForEach(e => Codes.Remove(e));
            }
        }

        public PendingCode NewCode(string email, string purpose, string userName)
        {
            var c = new PendingCode { Email = email, Code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6"), Purpose = purpose, UserName = userName };
            Codes[email] = c;
            return c;
        }

        /// <summary>Takes (removes) the code sent to email for purpose when it matches; null otherwise.</summary>
        public PendingCode TakeCode(string email, string purpose, string code)
        {
            if (email == null || !Codes.TryGetValue(email.Trim(), out PendingCode c) || c.Purpose != purpose || c.Code != code?.Trim()) return null;
            Codes.Remove(c.Email);
            return c;
        }
    }
}
