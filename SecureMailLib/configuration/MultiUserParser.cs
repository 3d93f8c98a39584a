using System;
using System.Collections;

namespace SecureMailConfiguration
{
    /// <summary>
    /// Reads the MultipleUsers setting, "user:password,user2:password2", as one Hashtable per
    /// user with the keys "username" and "password".
    /// </summary>
    public class MultiUserParser : IEnumerable
    {
        private readonly ArrayList mUsers = new ArrayList();

        public MultiUserParser(String value)
        {
            foreach (String lEntry in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Split at the first ':' only, so a password may hold ':' itself.
                String[] lParts = lEntry.Split(new[] { ':' }, 2);
                Hashtable lUser = new Hashtable();
                lUser["username"] = lParts[0];
                lUser["password"] = lParts.Length > 1 ? lParts[1] : null;
                mUsers.Add(lUser);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return mUsers.GetEnumerator();
        }
    }
}
