/*
 * Drives the device's order screens through ProgramRun with the WM6 main form, always starting
 * from the order list that SetUp leaves. Each test clicks controls by their type numbers, then
 * checks the reached step, order and app, the shown texts and the MData and ExportData rows.
 * Protected handlers (AfterSelect, KeyPress, mouse, focus, WndProc) are raised by reflection, and
 * each raise is followed by Application.DoEvents so posted work finishes before the asserts. xUnit
 * builds a new instance for each test, so the constructor and Dispose wrap every test in the
 * German culture and restore the old one afterwards.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using ZENMEZO.Common.TouchControls;
using ZENMEZO.Mobile;

namespace ZENMEZO.Tests
{
	// Jobs 3-6 and 16: order list and choice, filter, new and follow-up orders, step forms, keyboard.
	public class OrderTests : IDisposable
	{
		// The device runs with German numbers and dates (DateTime.Parse of step 52, Convert.ToDouble of "Typ:N").
		readonly System.Globalization.CultureInfo Culture = System.Threading.Thread.CurrentThread.CurrentCulture;

		/// <summary>
		/// The field initializer runs before this body, so Culture still holds the thread's
		/// previous culture when it is replaced here.
		/// </summary>
		public OrderTests()
		{
			System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
		}

		/// <summary>
		/// xUnit calls this after each test; it puts the saved culture back so later tests on the
		/// same thread do not keep de-DE.
		/// </summary>
		public void Dispose()
		{
			System.Threading.Thread.CurrentThread.CurrentCulture = Culture;
		}

		static ProgramRun Start()
		{
			ProgramRun Run = new ProgramRun(() => new ZENMEZO.Mobile.MSMWM6.MainForm());
			Run.SetUp();
			return Run;
		}

		/// <summary>
		/// Looks the method up by name and the exact runtime type of e, so the overload taking that
		/// event-args type is chosen; a missing method leaves GetMethod null and the call throws.
		/// </summary>
		static void Raise(object Target, string Method, EventArgs e)
		{
			Target.GetType().GetMethod(Method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null).Invoke(Target, new object[] { e });
			Application.DoEvents();
		}

		// A mouse click on a tree node as the user makes it.
		static void ClickNode(TreeNode Node)
		{
			Node.TreeView.SelectedNode = Node;
			// Passing TreeViewAction.ByMouse gives the handler the action a real tap carries, not
			// the one left by setting SelectedNode in code.
			Raise(Node.TreeView, "OnAfterSelect", new TreeViewEventArgs(Node, TreeViewAction.ByMouse));
		}

		static void ClickItem(TouchListDefaultBox List, string Text)
		{
			// Matches by prefix and takes the first hit, skipping items that are not click items;
			// the exception names the missing text so the failing step is visible.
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
				// Levels run town, street, house number, order, and each number in parentheses
				// counts the orders below that node.
				Assert.Equal("Musterstadt (3)", Tree.Nodes[0].Text);
				Assert.Equal(new[] { "Bahnhofstraße (1)", "Hauptstraße (2)" }, new[] { Tree.Nodes[0].Nodes[0].Text, Tree.Nodes[0].Nodes[1].Text });
				// The house numbers are checked only after their street is clicked.
				ClickNode(Tree.Nodes[0].Nodes[1]);
				Assert.Equal("Nr. 7 (1)", Tree.Nodes[0].Nodes[1].Nodes[1].Text);
				ClickNode(Tree.Nodes[0].Nodes[1].Nodes[1]);
				ClickNode(Tree.Nodes[0].Nodes[1].Nodes[1].Nodes[0]);
				// 305 opens the selected order, which here is 1002, shown with app 100 at step
				// 100.
				Run.Click(305);
				Assert.Equal(new[] { 100, 100, 1002 }, new[] { Run.App.CurrentStep, Run.App.CurrentApp, Run.App.Auftrag });
				Assert.Equal("Störung Lüftung Schmidt", Run.Text(101));
				Assert.Equal("Schlüssel beim Hausmeister", Run.Text(201));

				Run.Click(311);
				// 315 shows the touch list 651, and three taps (street, house number, order) open
				// an order.
				Run.Click(315);
				TouchListDefaultBox List = (TouchListDefaultBox)Run.App.CurrentForm.GetControl(651);
				ClickItem(List, "Hauptstraße");
				ClickItem(List, "Nr. 1");
				ClickItem(List, "Wartung Heizung");
				Assert.Equal(new[] { 100, 1001 }, new[] { Run.App.CurrentStep, Run.App.Auftrag });

				// A street with an apostrophe: its only order is listed.
				Run.App.DB1.ExecSQLStatement("UPDATE MAuftrag SET Data2='Rue d''Alsace' WHERE AuftragId=1003");
				// The doubled quote in the SQL literal stores a single apostrophe, and the list is
				// rebuilt from that data after 311 and 315.
				Run.Click(311);
				Run.Click(315);
				List = (TouchListDefaultBox)Run.App.CurrentForm.GetControl(651);
				ClickItem(List, "Rue d'Alsace");
				ClickItem(List, "Abgasmessung Bäcker");
				Assert.Equal(new[] { 100, 1003 }, new[] { Run.App.CurrentStep, Run.App.Auftrag });

				Run.Click(311);
				// 314 goes to the entry by order number, where 305 opens the typed order.
				Run.Click(314);
				Run.App.CurrentForm.GetControl(201).Text = "1003";
				Run.Click(305);
				Assert.Equal(new[] { 100, 1003 }, new[] { Run.App.CurrentStep, Run.App.Auftrag });
				Assert.Equal("Abgasmessung Bäcker", Run.Text(101));
				Assert.Empty(Run.Messages);
			}
		}
			/// <summary>
			/// The number of orders the filter result shows in ListView 601.
			/// </summary>
			static int Items(ProgramRun Run)
		{
			return ((ListView)Run.App.CurrentForm.GetControl(601)).Items.Count;
		}

		[Fact]
		public void FilterRestrictsTheListByTextDatesAndStatusAndIsKeptOnRequest()
		{
			using (ProgramRun Run = Start())
			{
				// 312 opens the filter with all three orders listed and radio 801 preselected.
				Run.Click(312);
				Assert.Equal(3, Items(Run));
				Assert.True(((RadioButton)Run.App.CurrentForm.GetControl(801)).Checked);
				Run.App.CurrentForm.GetControl(201).Text = "Lüftung";
				Run.Click(305);
				Assert.Equal(11, Run.App.CurrentStep);
				Assert.Equal("Störung Lüftung Schmidt", ((ListView)Run.App.CurrentForm.GetControl(601)).Items[0].Text);
				Assert.Equal(1, Items(Run));
				// Dates in German format, read under de-DE, set the range from 01.06.2027 to
				// 16.06.2027.
				Run.App.CurrentForm.GetControl(202).Text = "01.06.2027";
				Run.App.CurrentForm.GetControl(203).Text = "16.06.2027";
				Run.Click(305);
				Assert.Equal(2, Items(Run));
				((RadioButton)Run.App.CurrentForm.GetControl(803)).Checked = true;
				((CheckBox)Run.App.CurrentForm.GetControl(901)).Checked = true;
				Run.Click(305);
				Assert.Equal(0, Items(Run));
				// The first reopening still shows the empty result; the second shows all three
				// orders again.
				Run.Click(311);
				Run.Click(312);
				Assert.Equal(0, Items(Run));
				Run.Click(311);
				Run.Click(312);
				Assert.Equal(3, Items(Run));
				((ListView)Run.App.CurrentForm.GetControl(601)).Items[2].Selected = true;
				Run.Click(305);
				Assert.Equal(new[] { 100, 1003 }, new[] { Run.App.CurrentStep, Run.App.Auftrag });
			}
		}

		[Fact]
		public void NewOrderNeedsADescriptionAndFollowUpOrderCopiesTheOrder()
		{
			using (ProgramRun Run = Start())
			{
				// 313 starts a new order, with today at 08:00 preset as its appointment.
				Run.Click(313);
				Assert.Equal(DateTime.Today.ToString("dd.MM.yyyy") + " 08:00", Run.Text(202));
				Run.Click(305);
				Assert.Equal(new[] { "Bitte geben Sie eine Auftragsbezeichnung ein!" }, Run.Messages);
				Assert.Equal(26, Run.App.CurrentStep);
				Run.App.CurrentForm.GetControl(201).Text = "Neuer Auftrag";
				Run.Click(305);
				// The new order gets a negative AuftragId, status 3, and export rows for fields 1,
				// 6, 7, 10 and 11.
				Assert.Equal(10, Run.App.CurrentStep);
				var DB = Run.App.DB1;
				Assert.Equal(1, DB.SQLSelectCount("MAuftrag", "AuftragBez='Neuer Auftrag' AND Status='3' AND MobilApp=100 AND Project=1 AND AuftragId<0"));
				Assert.Equal(5, DB.SQLSelectCount("ExportData", "AuftragId<0 AND FeldId IN (1,6,7,10,11)"));

				Run.Click(311);
				TreeView Tree = (TreeView)Run.App.CurrentForm.GetControl(1321);
				ClickNode(Tree.Nodes[1]);
				ClickNode(Tree.Nodes[1].Nodes[1]);
				ClickNode(Tree.Nodes[1].Nodes[1].Nodes[1]);
				ClickNode(Tree.Nodes[1].Nodes[1].Nodes[1].Nodes[0]);
				Run.Click(305);
				Run.Click(305);
				// 312 on the opened order makes the follow-up: its name gains " (2)", and
				// ExportData field 15 holds the source order 1002.
				Run.Click(312);
				Assert.Equal(40, Run.App.CurrentStep);
				Assert.Equal(1, DB.SQLSelectCount("MAuftrag", "AuftragBez='Störung Lüftung Schmidt (2)' AND Status='3'"));
				Assert.Equal(1, DB.SQLSelectCount("ExportData", "FeldId=15 AND FeldValue='1002' AND AuftragId<0"));
				// Field 20 was stored at step 100 (Status 1): only fields never edited are copied.
				Assert.Equal(4, DB.SQLSelectCount("MData", "AuftragId<0 AND FeldId IN (1,2)"));
			}
		}
			/// <summary>
			/// (char)K is the key's character code, Enter 13 and Escape 27, as a KeyPress from the
			/// keyboard would deliver it.
			/// </summary>
			static void Key(ProgramRun Run, int CTyp, Keys K)
		{
			Raise(Run.App.CurrentForm.GetControl(CTyp), "OnKeyPress", new KeyPressEventArgs((char)K));
		}

		[Fact]
		public void StepFormsShowTheirRowsAndStoreTheValuesOnNext()
		{
			using (ProgramRun Run = Start())
			{
				var DB = Run.App.DB1;
				var F = Run.App.CurrentForm;
				Run.Click(314);
				F.GetControl(201).Text = "1002";
				Key(Run, 201, Keys.Enter);
				// An empty remark is refused with a message, and the order stays at step 100.
				F.GetControl(201).Text = "";
				Run.Click(305);
				Assert.Equal(new[] { "Bitte eine Bemerkung eingeben!" }, Run.Messages);
				Assert.Equal(100, Run.App.CurrentStep);
				F.GetControl(201).Text = "Heizung ok";
				// Enter moves on to 110 and stores the remark both in MData (status 1) and in
				// ExportData.
				Key(Run, 201, Keys.Enter);
				Assert.Equal(110, Run.App.CurrentStep);
				Assert.Equal(1, DB.SQLSelectCount("MData", "AuftragId=1002 AND FeldId=20 AND FeldValue='Heizung ok' AND Status='1'"));
				Assert.Equal(1, DB.SQLSelectCount("ExportData", "AuftragId=1002 AND FeldId=20 AND FeldValue='Heizung ok'"));
				// Escape goes back to 100, where the stored remark is shown again.
				Key(Run, 305, Keys.Escape);
				Assert.Equal(100, Run.App.CurrentStep);
				Assert.Equal("Heizung ok", Run.Text(201));
				Run.Click(305);
				// The combo box's stored value is the query's second column; the signature's text has a sign beyond one byte.
				DB.SQLUpdate("MApplication", "ControlValue='ESQL:mobil:SELECT AuftragBez,AuftragId FROM MAuftrag ORDER BY AuftragId'", "Id=157");
				DB.SQLUpdate("MApplication", "ControlLabel='Unterschrift €'", "Id=164");
				Run.Click(313);

				Assert.Equal(120, Run.App.CurrentStep);
				Assert.Equal("Max Monteur", ((ComboBox)F.GetControl(501)).Items[0]);
				Assert.Equal(3, ((ComboBox)F.GetControl(551)).Items.Count);
				Assert.Equal(3, ((ListView)F.GetControl(601)).Items.Count);
				Assert.Equal("Öl", Run.Text(802));
				// Design units scaled by ScreenFaktor and rounded by Convert.ToInt32 to the even
				// neighbour, e.g. factor 1.5: 55 gives 82.5, which becomes 82.
				Func<int, int> U = v => Convert.ToInt32(v * F.ScreenFaktor);
				Assert.Equal(new System.Drawing.Rectangle(U(62), U(146), U(55), U(20)), F.GetControl(802).Bounds);
				foreach (int CTyp in new[] { 202, 251, 701, 902, 1311, 1099, 304 })
					Assert.True(F.GetControl(CTyp).Visible, CTyp.ToString());
				F.GetControl(202).Text = "12.5";
				((TouchTextBoxDefault)F.GetControl(251)).TextBoxText = "abc";
				((ComboBox)F.GetControl(501)).SelectedIndex = 0;
				((ComboBox)F.GetControl(551)).SelectedIndex = 1;
				((ListView)F.GetControl(601)).Items[2].Selected = true;
				F.GetControl(701).Text = "Zeile";
				((RadioButton)F.GetControl(802)).Checked = true;
				((CheckBox)F.GetControl(902)).Checked = true;
				((DateTimePicker)F.GetControl(1311)).Value = new DateTime(2027, 6, 15, 10, 30, 0);
				Control Sign = F.GetControl(1099);
				// One stroke from (10,10) to (40,30): a press, a move and a release.
				Raise(Sign, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
				Raise(Sign, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 40, 30, 0));
				Raise(Sign, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 40, 30, 0));
				// A tap at the right edge: its X (scaled 255) must not read as a marker.
				int Edge = Math.Max(Sign.Width, 255);
				Raise(Sign, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, Edge, 20, 0));
				Raise(Sign, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, Edge, 20, 0));
				string Signum = ((MAppSignumBox)Sign).SignumData.ToString();
				// The expected label has € as '?', because each character is written as one hex
				// byte; FF follows the label's 00.
				Assert.StartsWith("FE0202" + string.Concat(System.Linq.Enumerable.Select("Unterschrift ?", c => ((int)c).ToString("X2"))) + "00FF", Signum);
				Assert.Matches("FF(FD[0-9A-F]{2}){2}$", Signum);
				Run.Click(305);
				Assert.Equal(110, Run.App.CurrentStep);
				// Pairs FeldId=value: the number is stored in German format, the second combo box
				// stores its query's second column (1003), the radio button stores O, the check
				// box J and the date as dd.MM.yyyy HH:mm.
				string[] Stored = { "22=12,50", "23=abc", "24=Max Monteur", "25=1002", "26=1003", "27=Zeile", "28=O", "29=J", "34=15.06.2027 10:30", "80=Unterschrift" };
				foreach (string S in Stored)
					Assert.Equal(1, DB.SQLSelectCount("MData", "AuftragId=1002 AND FeldId=" + S.Split('=')[0] + " AND FeldValue='" + S.Split('=')[1] + "'"));
				Assert.Equal(1, DB.SQLSelectCount("ExportData", "AuftragId=1002 AND FeldId=80 AND FeldBlob LIKE 'FE%FF____%'"));

				// Reopening 120 fills every control back from the stored MData, and only the
				// remark message from earlier was ever shown.
				Run.Click(313);
				Assert.True(F.GetControl(251).Controls[1].Visible);
				Assert.Equal("12,50", Run.Text(202));
				Assert.Equal(0, ((ComboBox)F.GetControl(501)).SelectedIndex);
				Assert.Equal(1, ((ComboBox)F.GetControl(551)).SelectedIndex);
				Assert.Equal(2, ((ListView)F.GetControl(601)).SelectedIndices[0]);
				Assert.True(((RadioButton)F.GetControl(802)).Checked && ((CheckBox)F.GetControl(902)).Checked);
				Assert.Single(Run.Messages);

			}
		}
			// The on-screen keyboard opens when the user taps a text field (mouse-down, which focuses it); the
		// answer is typed into its input box. Returns how often the dialog opened.
		static int Keyboard(ProgramRun Run, string Typed, DialogResult Answer)
		{
			int Opened = 0;
			// Counts only changes to visible, so hiding the dialog again adds nothing.
			EventHandler Count = delegate { if (Run.App.IForm.Visible) Opened++; };
			Run.App.IForm.VisibleChanged += Count;
			Timer T = new Timer { Interval = 50 };
			// The timer ticks inside the dialog's modal loop; setting DialogResult closes that
			// dialog with the given answer.
			T.Tick += delegate
			{
				if (!Run.App.IForm.Visible) return;
				Run.App.IForm.InputBox.Text = Typed;
				Run.App.IForm.DialogResult = Answer;
			};
			T.Start();
			Control Field = Run.App.CurrentForm.GetControl(201);
			// A left-button-down message with wParam 1 for the held button and the point packed in
			// lParam, handled by the field's own WndProc as a tap.
			object[] Down = { Message.Create(Field.Handle, 0x201, (IntPtr)1, (IntPtr)0x50005) };
			Field.GetType().GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Field, Down);
			Application.DoEvents();
			T.Dispose();
			// Unhooked and disposed so a later call counts and answers only its own dialog.
			Run.App.IForm.VisibleChanged -= Count;
			return Opened;
		}

		[Fact]
		public void KeyboardPutsItsTextIntoTheFieldOnOkOnlyAndOtherDevicesUseTheInputPanel()
		{
			using (ProgramRun Run = Start())
			{
				Run.Click(314);
				Assert.Equal(1, Keyboard(Run, "1003", DialogResult.OK));
				Assert.Equal("1003", Run.Text(201));
				// The field takes numbers only (Typ:I): the key to the letters stays off.
				Assert.False(((Button[,])typeof(MAppInputForm).GetField("BtnArray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Run.App.IForm))[5, 3].Enabled);
				// After the dialog the field no longer holds the mouse capture that the tap took.
				Assert.False(Run.App.CurrentForm.GetControl(201).Capture);
				Assert.Equal(1, Keyboard(Run, "1001", DialogResult.Cancel));
				Assert.Equal("1003", Run.Text(201));
				Run.Click(305);
				Assert.Equal(1003, Run.App.Auftrag);

				// As a WinCE device, the field switches the input panel on when it gains focus and
				// off when it loses it, instead of using the keyboard dialog.
				Run.App.DeviceTyp = MAppConst.DeviceTyp.WinCE;
				Raise(Run.App.CurrentForm.GetControl(201), "OnGotFocus", EventArgs.Empty);
				Assert.True(Run.App.SIP.Enabled);
				Raise(Run.App.CurrentForm.GetControl(201), "OnLostFocus", EventArgs.Empty);
				Assert.False(Run.App.SIP.Enabled);
			}
		}
			// Rules: step 51 without a chosen node takes the first order by name; a required number left empty
		// keeps step 21; an app without its own rows falls back to the layout of its hundred (150 -> 101).
		[Fact]
		public void OpeningRulesFirstOrderRequiredNumberAndLayoutFallback()
		{
			using (ProgramRun Run = Start())
			{
				// "Abgasmessung Bäcker" sorts before "Störung…" and "Wartung…", so 1003 opens.
				Run.Click(305);
				Assert.Equal(new[] { 100, 1003 }, new[] { Run.App.CurrentStep, Run.App.Auftrag });
				Run.Click(311);
				Run.Click(314);
				Run.Click(305);
				Assert.Equal(new[] { "Bitte eine Auftragsnummer eingeben!" }, Run.Messages);
				Assert.Equal(21, Run.App.CurrentStep);
				// App 150 has no rows of its own, so order 1001 keeps app 150 but is shown with
				// the rows of 101.
				Run.App.DB1.ExecSQLStatement("UPDATE MAuftrag SET MobilApp=150 WHERE AuftragId=1001");
				Run.App.CurrentForm.GetControl(201).Text = "1001";
				Run.Click(305);
				Assert.Equal(new[] { 100, 150, 1001 }, new[] { Run.App.CurrentStep, Run.App.CurrentApp, Run.App.Auftrag });
				Assert.Equal("Wartung Heizung Müller", Run.Text(101));
			}
		}
	}
}
