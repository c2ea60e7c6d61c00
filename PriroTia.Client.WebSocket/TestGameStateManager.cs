/*
 * Holds a settable game state, InLevel unless another is passed, and reports it back unchanged.
 */
using PriroTia.Common;

namespace PriroTia.Client.WebSocket
{
	public sealed class TestGameStateManager : IGameStateManager
	{
		public GameState GameState { get; set; }

		public TestGameStateManager(GameState gameState = GameState.InLevel)
		{
			GameState = gameState;
		}

		public GameState GetGameState() => GameState;
	}
}
