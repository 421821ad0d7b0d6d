/*
 * Builds switchback messages with nested parts, writes each with SerializeToBytes, reads it back
 * with Deserialize and checks fields from every level of nesting. ToIssue_Request carries a
 * snapshot buffer, a sheet, a camera, a switchback link and a selection whose storage is itself a
 * serialized SelectionStorageItemsLIILS, which takes a second Deserialize to reach. From3d_Request
 * checks that repeated section cuts and entities keep their order and values.
 */
using System.Collections.Generic;
using vim;
using vim.SearchProto;
using vim.Switchback;
using Xunit;

namespace Evvirel.Tests
{
	public class MessageRoundTripTests
	{
		static Vector3 V(float x, float y, float z) => new Vector3 { x = x, y = y, z = z };

		[Fact]
		public void ToIssueRequestCarriesSnapshotSheetSelectionAndLink()
		{
			// These items are serialized on their own and stored as raw bytes in the slot, so the
			// outer round trip has to carry them untouched.
			var items = new SelectionStorageItemsLIILS { items = new List<SelectionStorageItemLIILS> { new SelectionStorageItemLIILS { document = "a.dgn", file = "a", id = "42" } } };
			var request = new ToIssue_Request
			{
				CadHostAppId = 18,
				Guid = "g",
				Version = 1,
				Snapshot = new SMarker.Snapshot { filename = "snapshot.png", buffer_original = new byte[2000], buffer_small = new byte[] { 7 } },
				Sheet = new SMarker.Sheet { name = "S1", id = 3, viewScale = 1, aspect = 0.8f },
				Camera = new SMarker.Camera { eye = V(1, 2, 3), target = V(0, 0, 0), up = V(0, 0, 1), fov = 0.5f },
				SwitchbackLink = new SwitchbackLink { project = new ProjectRef { bucketName = "b", filePath = "p" }, document = "a.dgn" },
				VisualOperations = new List<VisualOperation> { new VisualOperation { selection = new SmartSelectionCondition { items = new List<Condition> { new Condition { selection_cond = new SelectionCondition
				{
					operation = (int)SelectionCondition.OperationKind.OP_KIND_INTERSECTION,
					storage_slot = new SelectionStorageSlot { count = 1, storage = SelectionStorageItemsLIILS.SerializeToBytes(items), storage_hash = -5 }
				} } } } } }
			};

			var read = ToIssue_Request.Deserialize(ToIssue_Request.SerializeToBytes(request));

			// A 2000-byte buffer needs a two-byte length prefix because 2000 is above 127, while
			// the one-byte buffer_small needs only one.
			Assert.Equal(2000, read.Snapshot.buffer_original.Length);
			Assert.Equal("S1", read.Sheet.name);
			Assert.Equal(0.8f, read.Sheet.aspect);
			Assert.Equal(3f, read.Camera.eye.z);
			Assert.Equal("p", read.SwitchbackLink.project.filePath);
			var slot = read.VisualOperations[0].selection.items[0].selection_cond.storage_slot;
			// The hash was set to -5, so this checks that a negative value keeps its sign through
			// the round trip.
			Assert.Equal(-5, slot.storage_hash);
			// Reading the stored bytes as a message of their own brings back the id 42.
			Assert.Equal("42", SelectionStorageItemsLIILS.Deserialize(slot.storage).items[0].id);
		}

		[Fact]
		public void From3dRequestCarriesCameraCutsAndEntities()
		{
			var request = new From3d_Request
			{
				CommonArgs = new CommonArgs
				{
					Camera = new SMarker.Camera { eye = V(10, 0, 0), target = V(0, 0, 0), up = V(0, 0, 1) },
					SectionCuts = new List<SPlane5> { new SPlane5 { dist = -2.5, normal = V(0, 1, 0) }, new SPlane5 { dist = 4, normal = V(1, 0, 0) } }
				},
				Selected = new List<Entity> { new Entity { AuthoringToolId = "1001" }, new Entity { AuthoringToolId = "x" } }
			};

			var read = From3d_Request.Deserialize(From3d_Request.SerializeToBytes(request));

			Assert.Equal(10f, read.CommonArgs.Camera.eye.x);
			// Repeated cuts come back in the order written, the negative distance included.
			Assert.Equal(new[] { -2.5, 4 }, read.CommonArgs.SectionCuts.ConvertAll(p => p.dist));
			Assert.Equal(1f, read.CommonArgs.SectionCuts[0].normal.y);
			// A non-numeric id such as x survives, since AuthoringToolId is a string.
			Assert.Equal(new[] { "1001", "x" }, read.Selected.ConvertAll(e => e.AuthoringToolId));
		}
	}
}
