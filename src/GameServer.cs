namespace PeldaNia
{
    // One server of the account, as the login answer lists it.
    internal class GameServer
    {
        public int Id;
        public string Name, Character, Play;
        public int Level;
        public bool Online;

        // This is what the server list shows.
        public override string ToString()
        {
            string who = string.IsNullOrEmpty(Character) ? "sem personagem" : Character + " (nível " + Level + ")";
            return Name + " - " + who + (Online ? "" : " - em manutenção");
        }
    }
}
