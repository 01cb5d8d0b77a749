/*
 * Wraps one volatile bool so a write is visible across threads.
 */
namespace GraphComponent {

	public class AbortFlag {

		public volatile bool Aborted;
	}
}
