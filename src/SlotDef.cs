using UnityEngine;

namespace StrikerExtraModules
{
	// One extra slot: where it is copied from, where it goes and what is taken off the ship for it
	internal class SlotDef
	{
		public int SourceSocket; // the index of the Striker's socket that the new one is copied from
		/// <summary>
		/// For example, with Offset (4,0,0) and a source turned 90 degrees about y, the new socket
		/// sits 4 units along the source's own x axis.
		/// </summary>
		public Vector3 Offset; // where the new socket's center goes, relative to the source's, following its turn
		public string[] Remove; // things to take off the ship, scene paths
		public Vector3 CutCenter; // the opening's center, in the cell's own grid
		public Vector3 CutSize = new Vector3(3.8f, 3f, 0.7f); // the opening's size, in the cell's own grid
		/// <summary>
		/// When false, triangles crossing the box are clipped at its edges.
		/// </summary>
		public bool WholeTriangles; // keeps every triangle touching the box instead of clipping the edges
	}
}
