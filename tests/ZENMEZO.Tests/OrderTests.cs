using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using ZENMEZO.Common.TouchControls;
using ZENMEZO.Mobile;

namespace ZENMEZO.Tests
{
	// Jobs 3-6 and 16: order list and choice, filter, new and follow-up orders, step forms, keyboard.
	public class OrderTests
	{
		static ProgramRun Start()
		{
			ProgramRun Run = new ProgramRun(() => new ZENMEZO.Mobile.MSMWM6.MainForm());
			Run.SetUp();
			return Run;
		}

		static void Raise(object Target, string Method, EventArgs e)
		{
			Target.GetType().GetMethod(Method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null).Invoke(Target, new object[] { e });
			Application.DoEvents();
		}

		// A mouse click on a tree node as the user makes it.
		static void ClickNode(TreeNode Node)
		{
			Node.TreeView.SelectedNode = Node;
			Raise(Node.TreeView, "OnAfterSelect", new TreeViewEventArgs(Node, TreeViewAction.ByMouse));
		}

		static void ClickItem(TouchListDefaultBox List, string Text)
		{
			foreach (var Item in List.Items)
				if (Item is TouchListClickItem && ((TouchListClickItem)Item).Text.StartsWith(Text))
				{
					Item.DoItemClick();
					Application.DoEvents();
					return;
				}
			throw new Exception(Text + " not in the list");
		}

		[Fact]
		public void OrderChosenFromTreeTouchListOrNumberOpensItsApplication()
		{
			using (ProgramRun Run = Start())
			{
				TreeView Tree = (TreeView)Run.App.CurrentForm.GetControl(1321);
				Assert.Equal("Musterstadt (3)", Tree.Nodes[0].Text);
				Assert.Equal(new[] { "Bahnhofstraße (1)", "Hauptstraße (2)" }, new[] { Tree.Nodes[0].Nodes[0].Text, Tree.Nodes[0].Nodes[1].Text });
				ClickNode(Tree.Nodes[0].Nodes[1]);
				Assert.Equal("Nr. 7 (1)", Tree.Nodes[0].Nodes[1].Nodes[1].Text);
				ClickNode(Tree.Nodes[0].Nodes[1].Nodes[1]);
				ClickNode(Tree.Nodes[0].Nodes[1].Nodes[1].Nodes[0]);
				Run.Click(305);
				Assert.Equal(new[] { 100, 100, 1002 }, new[] { Run.App.CurrentStep, Run.App.CurrentApp, Run.App.Auftrag });
				Assert.Equal("Störung Lüftung Schmidt", Run.Text(101));
				Assert.Equal("Schlüssel beim Hausmeister", Run.Text(201));

				Run.Click(311);
				Run.Click(315);
				TouchListDefaultBox List = (TouchListDefaultBox)Run.App.CurrentForm.GetControl(651);
				ClickItem(List, "Hauptstraße");
				ClickItem(List, "Nr. 1");
				ClickItem(List, "Wartung Heizung");
				Assert.Equal(new[] { 100, 1001 }, new[] { Run.App.CurrentStep, Run.App.Auftrag });

				Run.Click(311);
				Run.Click(314);
				Run.App.CurrentForm.GetControl(201).Text = "1003";
				Run.Click(305);
				Assert.Equal(new[] { 100, 1003 }, new[] { Run.App.CurrentStep, Run.App.Auftrag });
				Assert.Equal("Abgasmessung Bäcker", Run.Text(101));
				Assert.Empty(Run.Messages);
			}
		}
	}
}
