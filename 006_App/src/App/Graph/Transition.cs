/*
 * A directed link between two graph nodes, identified by an id combined from the entry and exit
 * node ids.
 */
using App.Arithmetic;
using App.GraphNodes;

namespace App.Graph
{
	internal class Transition : IVpnRecoveryCommands, ConnectionItem
	{
		public Transition(GraphNode entry, GraphNode exit)
		{
			this.entry = entry;
			this.exit = exit;
		}

		public GraphNode Entry => this.entry;

		public GraphNode Exit => this.exit;

		/// <summary>
		/// Recomputed on every read from both endpoint ids.
		/// </summary>
		public int Id => IdOperations.Combine(this.Entry.Id, this.Exit.Id);

		private readonly GraphNode entry;

		private readonly GraphNode exit;
	}
}
