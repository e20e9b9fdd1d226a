using System.Collections.Generic;

namespace PeldaNia
{
    internal class LoginResult
    {
        public string UserName;
        public List<GameServer> Servers = new List<GameServer>();
    }
}
