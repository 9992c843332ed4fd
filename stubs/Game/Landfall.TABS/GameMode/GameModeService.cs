// Stand-in for the game (Landfall.TABS.GameMode): the battle's game mode and the service that
// holds it. The match is over when one side has no living unit left.
using UnityEngine;

namespace Landfall.TABS.GameMode
{
    public class GameModeBase
    {
        public bool MatchOver;
    }

    public class GameModeService : MonoBehaviour
    {
        public GameModeBase CurrentGameMode { get; private set; }

        internal void StartMatch()
        {
            CurrentGameMode = new GameModeBase();
        }

        internal void EndMatch()
        {
            if (CurrentGameMode != null) CurrentGameMode.MatchOver = true;
        }

        void Update()
        {
            if (CurrentGameMode == null || CurrentGameMode.MatchOver) return;
            bool red = false, blue = false;
            foreach (DataHandler d in UnitRegistry.All())
            {
                if (d.Dead) continue;
                if (d.team == Team.Red) red = true; else blue = true;
            }
            if (red && blue) return;
            CurrentGameMode.MatchOver = true;
        }
    }
}
