// Stand-in for the game (Landfall.TABS.GameState): the game's state (placing units or fighting)
// and the calls that start and end a battle.
using Landfall.TABS.GameMode;
using UnityEngine;

namespace Landfall.TABS.GameState
{
    public enum GameState { PlacementState, BattleState }

    public class GameStateManager : MonoBehaviour
    {
        GameState state = GameState.PlacementState;

        public GameState GameState { get { return state; } }

        // Starts the battle: units start looking for targets and fighting.
        public void EnterBattleState()
        {
            if (state == GameState.BattleState) return;
            state = GameState.BattleState;
            ServiceLocator.GetService<GameModeService>().StartMatch();
        }

        // Ends the battle and goes back to placing units.
        public void EnterPlacementState()
        {
            if (state == GameState.PlacementState) return;
            state = GameState.PlacementState;
            ServiceLocator.GetService<GameModeService>().EndMatch();
        }
    }
}
