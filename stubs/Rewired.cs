// Stand-in for Rewired, the game's input system: its players, whose controller maps can be
// switched off and on. The host adds the players.
using System.Collections.Generic;

namespace Rewired
{
    public static class ReInput
    {
        public static PlayerHelper players { get; } = new();
    }

    public class PlayerHelper
    {
        /// <summary>The game's players; the host adds them.</summary>
        public readonly List<Player> Players = new();
        public int playerCount => Players.Count;
        public Player GetPlayer(int playerId) => Players[playerId];
    }

    public class Player
    {
        public ControllerHelper controllers { get; } = new();
    }

    public class ControllerHelper
    {
        public MapHelper maps { get; } = new();
    }

    public class MapHelper
    {
        /// <summary>Whether the player's maps are on, so the game reads their input.</summary>
        public bool Enabled { get; private set; } = true;
        public void SetAllMapsEnabled(bool state) => Enabled = state;
    }
}
