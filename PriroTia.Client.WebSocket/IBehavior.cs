/*
 * Describes an object with loadable content that is updated and drawn each step with gameTime and
 * deltaTime.
 */
using PriroTia.Common;

namespace PriroTia.Client.WebSocket
{
	interface IBehavior
	{
		bool ContentLoaded { get; }

		void LoadContent();

		void UnloadContent();

		void Update(SITimeSpan gameTime, SITimeSpan deltaTime);

		void Draw(SITimeSpan gameTime, SITimeSpan deltaTime);

		/// <summary>
		/// Calls LoadContent only while ContentLoaded reports false.
		/// </summary>
		public void LoadContentIfNeeded()
		{
			if (!ContentLoaded)
				LoadContent();
		}

		public void UnloadContentIfNeeded()
		{
			if (ContentLoaded)
				UnloadContent();
		}
	}
}
