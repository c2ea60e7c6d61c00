/*
 * Reports the game state; by default, ready means InLevel, whatever request is passed.
 */
using PriroTia.Common;

namespace PriroTia.Client.WebSocket
{
	public interface IGameStateManager
	{
		GameState GetGameState();

		public bool IsReady(EffectRequest request = null) => GetGameState() == GameState.InLevel;
	}
}
