/*
 * Shows a text or password field as a label, and swaps in a native editor supplied by the window
 * when the field is activated. Activation is deferred: method_activate or a touch sets a flag and
 * marks the widget dirty, _Update requests layout, and OnLayout deactivates any other active field
 * before taking the static slot shared by every InputWidget. It then runs scripts and shows the
 * editor. The editor's callback clears that slot, stores the entered text unless text= is set,
 * runs the action, cancel and unactivated scripts, and on Tab or reverse Tab activates the next or
 * previous field along the next= chain. Menu keeps explicitly declared items ahead of items built
 * from a dataitem template, one per entry of its data source, and resyncs them when that source
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;


using Zendazo.Runtime;
using Zendazo;


namespace QuameRio
{
	/// <summary>
	/// Owns one internal label, _tw, which shows either the user's text passed through ProcessText
	/// or the emptytext placeholder in its own colour; subclasses supply the window calls for the
	/// native editor.
	/// </summary>
	public abstract class InputWidget : 
		RawContainer
	{

		/// <summary>
		/// Holds -1 for small, 0 for normal, 1 for large and 2 for huge; it picks the editor height
		/// in _GetShowInputHeight and the label inset in OnLayout, and is passed to the window's
		/// Show*Input call.
		/// </summary>
		protected int _nativefontsize = 0;
		LabelWidget _tw;

		public InputWidget(Engine engine, LoadContext loadcontext, string widgettype):
			base(engine,loadcontext,widgettype)
		{
			// The label is added as an internal child, so this widget measures and lays it out
			// itself in OnMeasure and OnLayout.
			this._tw = new LabelWidget(this._engine, loadcontext);
			this._tw.__alignmentprop = "topleft";
			this.AddInternalChild(_tw);
		}

		[ZendazoProperty("maxchars")]
		public int MaxChars { get; set; }

		[ZendazoProperty("nativefontsize")]
		public string __nativefontsize
		{
			set
			{
				// Only these four words are accepted; any other string, null included, throws
				// instead of falling back to normal.
				switch (value)
				{
					case "small":
						_nativefontsize = -1;
						break;
					case "normal":
						_nativefontsize = 0;
						break;
					case "large":
						_nativefontsize = 1;
						break;
					case "huge":
						_nativefontsize = 2;
						break;
					default:
						throw new Exception("invalid nativefontsize= on text input widget: " + value);
				}
			}
		}


		/// <summary>
		/// Once text= is set, its value is the initial text, and entries submitted through the
		/// editor are no longer stored in _str (see the submit callback in OnLayout).
		/// </summary>
		StringZendazoProperty _textprop;
		StringZendazoProperty _emptytextprop;
		[ZendazoProperty("text", Type = typeof(string))]
		public object __textprop
		{
			set
			{
				_textprop.Set(this, value);
			}
		}

		[ZendazoProperty("emptytext", Type = typeof(string))]
		public object __emptytextprop
		{
			set
			{
				_emptytextprop.Set(this, value);
			}
		}

		[ZendazoProperty("activated")]
		public IAction ActionActivated { get; set; }

		[ZendazoProperty("unactivated")]
		public IAction ActionUnactivated { get; set; }

		[ZendazoProperty("activateonshow")]
		public bool _activateonshow { get; set; }

		/// <summary>
		/// Tab target; ComputeNextWidget follows these links one by one, and ComputePreviousWidget
		/// walks them forward to find this widget's predecessor.
		/// </summary>
		ReferenceObjectZendazoProperty<InputWidget> _nextprop;
		[ZendazoProperty("next", Type = typeof(InputWidget))]
		public object __nexteqprop
		{
			set
			{
				_nextprop.Set(NullZendazoPropertyHost.Instance, value);
			}
		}

		/// <summary>
		/// Walks forward from this widget's next field until it finds one whose computed next is
		/// this widget. For example, with A→B→C→A, starting at A: B's next is C, C's next is A, so
		/// C is returned. The seen set returns null on a loop that never passes through this
		/// widget.
		/// </summary>
		internal InputWidget ComputePreviousWidget()
		{
			HashSet<InputWidget> seen = new HashSet<InputWidget>();

			for (InputWidget curr = this.ComputeNextWidget(); curr != null && curr != this; )
			{
				if (!seen.Add(curr))
					return null;

				InputWidget next = curr.ComputeNextWidget();

				if (curr.Sensitive && curr.ReallyVisible && next == this)
					return curr;

				curr = next;
			}

			return null;
		}

		/// <summary>
		/// Follows next= links and skips fields that are insensitive or not really visible; a null
		/// link, or a link to a field under a different toplevel parent, ends the walk with null.
		/// </summary>
		internal InputWidget ComputeNextWidget()
		{
			// After at most 500 steps the walk returns null, so a loop made only of skipped fields
			// cannot spin forever.
			int fuel = 500;
			InputWidget curr = _nextprop.Value;

			while (fuel-- > 0)
			{
				if (curr != null && curr.ToplevelParent == this.ToplevelParent)
				{
					if (curr.Sensitive && curr.ReallyVisible)
						return curr;

					curr = curr._nextprop.Value;
				}
				else
					return null;
			}

			return null;
		}

		[ZendazoProperty("action")]
		public IAction Action { get; set; }

		[ZendazoProperty("actionchange")]
		public IAction ActionChange { get; set; }

		[ZendazoProperty("cancel")]
		public IAction Cancel { get; set; }

		public override bool NeedsHover(Hit hit)
		{
			if (!Sensitive)
				return false;

			return true;
		}

		public override CursorType? GetCursorState(HitList hits)
		{
			if (!this.Sensitive)
				return CursorType.Default;
			else
				return CursorType.TextInput;
		}

		/// <summary>
		/// These defaults apply until bgcolor=, textcolor= or the style supply another value.
		/// </summary>
		string _bgcolor = "#ffffff";
		string _textcolor = "#000000";
		StringZendazoProperty _bgcolorprop;
		StringZendazoProperty _textcolorprop;

		/// <summary>
		/// Has no default, so it stays null until the style or emptytext color= provides one.
		/// </summary>
		string _emptytextcolor;
		StringZendazoProperty _emptytextcolorprop;

		[ZendazoProperty("bgcolor", Type = typeof(string))]
		public object __bgcolor
		{
			set
			{
				_bgcolorprop.Set(this, value);
			}
		}

		[ZendazoProperty("textcolor", Type = typeof(string))]
		public object __textcolor
		{
			set
			{
				_textcolorprop.Set(this, value);
			}
		}

		[ZendazoProperty("emptytextcolor", Type = typeof(string))]
		public object __emptytextcolor
		{
			set
			{
				_emptytextcolorprop.Set(this, value);
			}
		}

		string _fontname;
		StringZendazoProperty _fontprop;

		[ZendazoProperty("font", Type = typeof(string))]
		public object __font
		{
			set
			{
				_fontprop.Set(this, value);
			}
		}

		/// <summary>
		/// Style values are only used for font and colours that were not set explicitly; each value
		/// that actually changed refreshes the label, and a new font is also pushed to it.
		/// </summary>
		protected override void OnStylePropertyChanged()
		{
			base.OnStylePropertyChanged();

			if (!_fontprop.IsSet)
			{
				string f = Style.GetFont(_styleproperty.Value, State);
				if (f != _fontname)
				{
					_fontname = f;
					_tw.__fontprop = _fontname;
					_UpdateText();
				}
			}

			if (!_textcolorprop.IsSet)
			{
				string c = Style.GetColor(_styleproperty.Value, State);
				if (c != _textcolor)
				{
					_textcolor = c;
					_UpdateText();
				}
			}

			if (!_emptytextcolorprop.IsSet)
			{
				string c = Style.GetInputEmptyColor(_styleproperty.Value, State);
				if (c != _emptytextcolor)
				{
					_emptytextcolor = c;
					_UpdateText();
				}
			}
		}

		/// <summary>
		/// This provides any implementation-specific code to recompute this
		/// widget, after it has been marked dirty.
		/// </summary>
		protected override void _Update()
		{
			base._Update();

			// Changes to text, empty text and colour are gathered in this flag, so _UpdateText
			// runs once at the end however many of them changed.
			bool changed = false;

			if (_textprop.IfDirtyDoClean())
				changed = true;

			if (_emptytextprop.IfDirtyDoClean())
				changed = true;


			// A font change only updates the label's font and does not by itself re-run
			// _UpdateText.
			if (_fontprop.IfDirtyDoClean())
			{
				string f = _fontprop.Value;

				if (f != _fontname)
				{
					_fontname = f;
					_tw.__fontprop = _fontname;
				}
			}

			if (_bgcolorprop.IfDirtyDoClean())
			{
				string c = _bgcolorprop.Value;
				// A value that is empty after trimming, such as "  ", falls back to #ffffff;
				// textcolor below does the same with #000000.
				if (String.IsNullOrEmpty(c.Trim()))
					c = "#ffffff";

				if (c != _bgcolor)
				{
					_bgcolor = c;
					changed = true;
				}
			}

			if (_textcolorprop.IfDirtyDoClean())
			{
				string c = _textcolorprop.Value;
				if (String.IsNullOrEmpty(c.Trim()))
					c = "#000000";

				if (c != _textcolor)
				{
					_textcolor = c;
					changed = true;
				}
			}

			if (_emptytextcolorprop.IfDirtyDoClean())
			{
				// Unlike the other two colours, an empty value here is kept as it is.
				string c = _emptytextcolorprop.Value;
				if (c != _emptytextcolor)
				{
					_emptytextcolor = c;
					changed = true;
				}
			}

			if (changed)
				_UpdateText();

			// Activation is done in OnLayout, so a pending activation has to request a layout
			// pass.
			if (_needsactivate)
				this.RequestLayout();
		}

		/// <summary>
		/// Picks what the label shows. A non-null _str wins, else a non-empty text= value, else the
		/// emptytext placeholder, else "". The placeholder skips ProcessText and uses the
		/// empty-text colour, so a password field shows it unmasked. Example: _str null, text=""
		/// and emptytext="Name" give "Name" in the empty-text colour.
		/// </summary>
		void _UpdateText()
		{
			if (_str == null)
			{
				if (_textprop.IsSet && !String.IsNullOrEmpty(_textprop.Value))
				{
					_SetText(ProcessText(_textprop.Value), true);
				}
				else
				{
					if (_emptytextprop.IsSet)
					{
						_SetText(_emptytextprop.Value, false);
					}
					else
					{
						_SetText("", true);
					}
				}
			}
			else
			{
				// _str can be "" here when the editor submitted an empty string; the property_text
				// setter stores null instead.
				if (_str != "")
				{
					_SetText(ProcessText(_str), true);
				}
				else
				{
					if (_emptytextprop.IsSet)
						_SetText(_emptytextprop.Value, false);
					else
						_SetText(ProcessText(_str ?? ""), true);
				}

			}
		}

		/// <summary>
		/// normal chooses the regular text colour over the empty-text colour; afterwards the
		/// ZendazoContext is told that this widget changed.
		/// </summary>
		void _SetText(string str, bool normal)
		{
			_tw.__textprop = str;
			_tw.__textcolorprop = normal ? _textcolor : _emptytextcolor;
			_loadcontext.ZendazoContext.NotifyChanged(this);
		}

		/// <summary>
		/// Identity by default; PasswordInputWidget overrides it to mask characters.
		/// </summary>
		protected virtual string ProcessText(string text)
		{
			return text;
		}

		/// <summary>
		/// Holds the one field whose native editor is active. The setter reads the old holder
		/// first, then clears property_selected2 on it and sets it on the new one; assigning the
		/// same widget turns the flag off and then back on.
		/// </summary>
		private static InputWidget __hasinput
		{
			set
			{
				InputWidget curr = __currhasinput;
				__currhasinput = value;

				if (curr != null)
					curr.property_selected2 = false;


				if (__currhasinput != null)
					__currhasinput.property_selected2 = true;
			}
			get
			{
				return __currhasinput;
			}
		}

		/// <summary>
		/// Does nothing when no field is active; otherwise hides its editor and runs its
		/// unactivated script.
		/// </summary>
		public static void DeactivateAll()
		{
			if (__hasinput == null)
				return;

			__hasinput.method_deactivate();
		}

		/// <summary>
		/// Asks the active field's editor to commit its text; _CommitIfActive checks ownership
		/// again before calling CommitInput.
		/// </summary>
		public static void CommitIfActive()
		{
			if (__hasinput == null)
				return;

			__hasinput._CommitIfActive();
		}

		void _CommitIfActive()
		{
			if (__hasinput != this)
				return;

			this.CommitInput();
		}

		/// <summary>
		/// Acts only for the current holder. The slot is cleared after the unactivated script runs,
		/// so property_selected2 is still true during that script.
		/// </summary>
		public void method_deactivate()
		{
			if (__hasinput != this)
				return;

			this.HideInput();

			if (this.ActionUnactivated != null)
			{
				IRunnableScope scope = this.ActionUnactivated.CreateScope();
				this._cancelhandlerargs.Self = this;
				scope.Set("args", this._cancelhandlerargs);
				scope.Run();
			}

			__hasinput = null;
		}

		/// <summary>
		/// Only a press that ends on this widget activates it, and the event is blocked from going
		/// further.
		/// </summary>
		public override void TouchDone(TouchDoneEvent ev)
		{
			if (Pressed)
			{
				ev.Block = true;

				this.ExplicitActivate();
			}
		}

		/// <summary>
		/// _needsactivate is consumed in OnLayout; _explicitactivate is passed to the window, true
		/// for touch and Tab activation and false for method_activate.
		/// </summary>
		bool _needsactivate;
		protected bool _explicitactivate;

		/// <summary>
		/// Marks the widget dirty so that _Update requests the layout pass in which the editor is
		/// actually shown.
		/// </summary>
		public void method_activate()
		{
			_needsactivate = true;
			_explicitactivate = false;
			this.Dirty();
		}

		void ExplicitActivate()
		{
			_needsactivate = true;
			_explicitactivate = true;
			this.Dirty();
		}

		/// <summary>
		/// Null means no text has been entered or set, which makes property_changed false.
		/// </summary>
		string _str;

		private static InputWidget __currhasinput;

		/// <summary>
		/// One args object is reused for every call, so its fields always hold the values of the
		/// most recent script run.
		/// </summary>
		private cancelhandlerargs _cancelhandlerargs = new cancelhandlerargs();
		public class cancelhandlerargs : ImmutableScriptObject
		{
			public InputWidget Self;

			public Widget property_self { get { return this.Self; } }

			/// <summary>
			/// Resets the field through property_text = null, which returns it to text= or the
			/// placeholder.
			/// </summary>
			public void method_reset()
			{
				this.Self.method_reset();
			}
		}

		private changehandlerargs _changehandlerargs = new changehandlerargs();
		public class changehandlerargs : ImmutableScriptObject
		{
			public InputWidget Self;
			public string Text;
			public string property_text { get { return this.Text; } }
			public Widget property_self { get { return this.Self; } }

			public void method_reset()
			{
				this.Text = null;
				this.Self.method_reset();
			}
		}

		private actionhandlerargs _actionhandlerargs = new actionhandlerargs();
		public class actionhandlerargs : ImmutableScriptObject
		{
			public string Text;
			public bool Submitted;
			public bool ByKeyboard;

			public InputWidget Self;

			public string property_text { get { return this.Text; } }
			public bool property_submitted { get { return this.Submitted; } }
			public bool property_by_keyboard { get { return this.ByKeyboard; } }

			public Widget property_self { get { return this.Self; } }

			public void method_reset()
			{
				this.Text = null;
				this.Self.method_reset();
			}
		}

		/// <summary>
		/// Editor height for each nativefontsize: small 17, large 23, huge 30, and 19 for normal or
		/// any other value.
		/// </summary>
		int _GetShowInputHeight()
		{
			if (_nativefontsize == -1) // small
				return 17;
			else if (_nativefontsize == 1) // large
				return 23;
			else if (_nativefontsize == 2) // huge
				return 30;
			else
				return 19;
		}

		/// <summary>
		/// The label is measured to fill, but this widget's own size ignores it: 40 plus horizontal
		/// padding wide and editor height plus vertical padding tall. For example, normal size with
		/// padding 4 on every side gives 48 by 27 before Mezz.Resolve.
		/// </summary>
		protected override void OnMeasure(Mezz mw, Mezz mh, RectangleF clip)
		{
			Padding p = this.GetPadding();
			Mezz.MeasureChild(_tw, new Padding(), LayoutSize.New(LayoutSize.Fill, LayoutSize.Fill), mw, 0, mh, 0, clip);
			this.SetMeasureSize(Mezz.Resolve(40 + p.TotalWidth, mw, Engine), Mezz.Resolve(this._GetShowInputHeight() + p.TotalHeight, mh, Engine));
		}

		protected override void OnLayout(float x, float y, float w, float h, float scrolledx, float scrolledy, float clipx, float clipy, float clipw, float cliph)
		{
			base.OnLayout(x, y, w, h, scrolledx, scrolledy, clipx, clipy, clipw, cliph);

			Padding p = this.GetPadding();

			// The label is inset by 2 for large and huge and by 1 otherwise, and its horizontal
			// edges are snapped with GridFitClosest.
			if (this._nativefontsize >= 1) // large or huge
				_tw.Layout(this.Engine.GridFitClosest(x + 2 + p.Left), y + p.Top, this.Engine.GridFitClosest(w - (2 + p.TotalWidth)), h - p.TotalHeight, scrolledx, scrolledy, clipx, clipy, clipw, cliph);
			else
				_tw.Layout(this.Engine.GridFitClosest(x + 1 + p.Left), y + p.Top, this.Engine.GridFitClosest(w - (1 + p.TotalWidth)), h - p.TotalHeight, scrolledx, scrolledy, clipx, clipy, clipw, cliph);

			if (_needsactivate)
			{
				_needsactivate = false;

				// The previous holder is deactivated first, so its editor is hidden and its
				// unactivated script runs before this field takes the slot.
				if (__hasinput != null && __hasinput != this)
					__hasinput.method_deactivate();

				__hasinput = this;

				if (this.ActionActivated != null)
				{
					IRunnableScope scope = this.ActionActivated.CreateScope();
					this._cancelhandlerargs.Self = this;
					scope.Set("args", this._cancelhandlerargs);
					scope.Run();
				}

				// Created only when actionchange= is set; it runs that script with each
				// intermediate string the editor reports.
				WindowInputHandler realtimecb = null;
				if (this.ActionChange != null)
				{
					realtimecb = delegate (string str)
					{
						IRunnableScope scope = this.ActionChange.CreateScope();
						this._changehandlerargs.Self = this;
						this._changehandlerargs.Text = str;
						scope.Set("args", this._changehandlerargs);
						scope.Run();
					};
				}

				float ax, ay;

				// The editor sits at the content origin in real coordinates; its width is the
				// widget width minus padding, and its height comes from _GetShowInputHeight rather
				// than the layout height h.
				this.GetRealLocation(out ax, out ay);

				this.ShowInput(
					_loadcontext.ParseColor(this._bgcolor, true), // bg color
					_loadcontext.ParseColor(this._textcolor, true), // fg color
					new PointF(ax + p.Left, ay + p.Top),
					new SizeF(this.Size.Width - p.TotalWidth, this._GetShowInputHeight()),
					this._str ?? (_textprop.IsSet ? _textprop.Value : ""),
					delegate (string str, InputSubmitType submitted)
					{
						// The slot is cleared before any script runs, so a field activated by Tab
						// below can take it.
						__hasinput = null;

						// A null string means the edit was cancelled. Otherwise the action runs
						// with bykeyboard true, and submitted is true only for
						// InputSubmitType.Submit, so Tab and reverse Tab report false.
						if (str != null)
						{
							if (!_textprop.IsSet)
							{
								_str = str;
								this._UpdateText();
							}

							this.RunAction(submitted == InputSubmitType.Submit, str, true);
						}
						else
						{
							if (this.Cancel != null)
							{
								IRunnableScope scope = this.Cancel.CreateScope();
								this._cancelhandlerargs.Self = this;
								scope.Set("args", this._cancelhandlerargs);
								scope.Run();
							}
						}

						// The unactivated script runs after both the submit path and the cancel
						// path.
						if (this.ActionUnactivated != null)
						{
							IRunnableScope scope = this.ActionUnactivated.CreateScope();
							this._cancelhandlerargs.Self = this;
							scope.Set("args", this._cancelhandlerargs);
							scope.Run();
						}
						// ExplicitActivate only marks the target dirty, so it opens its editor
						// during its next layout pass.
						if (submitted == InputSubmitType.Tab)
						{
							InputWidget next = ComputeNextWidget();
							if (next != null)
								next.ExplicitActivate();
						}
						else if (submitted == InputSubmitType.ReverseTab)
						{
							InputWidget prev = ComputePreviousWidget();
							if (prev != null)
								prev.ExplicitActivate();
						}
					},
					realtimecb
				);
			}
			else
			{
				// While this field holds the slot, each later layout moves and resizes the editor
				// so it stays over the widget.
				if (__hasinput == this)
				{
					float ax, ay;
					this.GetRealLocation(out ax, out ay);
					this.ChangeInput(
						new PointF(ax + p.Left, ay + p.Top),
						new SizeF(this.Size.Width - p.TotalWidth, this._GetShowInputHeight())
					);
				}
			}
		}

		/// <summary>
		/// The four hooks pass these calls on to the window; the two subclasses below use its
		/// password or text variants.
		/// </summary>
		protected abstract void ChangeInput(PointF? p, SizeF? size);

		protected abstract void HideInput();

		protected abstract void CommitInput();

		protected abstract void ShowInput(Color bg, Color fg, PointF p, SizeF s, string str, SubmitWindowInputHandler cb, WindowInputHandler realtimecb);

		/// <summary>
		/// Script entry point with bykeyboard false; this overload passes _str, which is null when
		/// nothing was entered.
		/// </summary>
		public void method_run_action(bool submitted)
		{
			this.RunAction(submitted, this._str, false);
		}

		public void method_run_action(bool submitted, string str)
		{
			this.RunAction(submitted, str, false);
		}

		void RunAction(bool submitted, string str, bool bykeyboard)
		{
			if (this.Action != null)
			{
				IRunnableScope scope = this.Action.CreateScope();
				_actionhandlerargs.Text = str;
				_actionhandlerargs.Self = this;
				_actionhandlerargs.Submitted = submitted;
				_actionhandlerargs.ByKeyboard = bykeyboard;
				scope.Set("args", _actionhandlerargs);
				scope.Run();
			}
		}

		/// <summary>
		/// Hiding the active field deactivates it, and showing an inactive field that has
		/// activateonshow= schedules its activation.
		/// </summary>
		protected override void OnVisibilityChanged()
		{
			base.OnVisibilityChanged();

			if (__hasinput == this && !ReallyVisible)
			{
				this.method_deactivate();
			}
			else if (__hasinput != this && ReallyVisible && _activateonshow)
			{
				this.method_activate();
			}

		}

		/// <summary>
		/// Null and "" both clear _str, and setting the value already held returns without
		/// refreshing; for example, setting "abc" twice refreshes the label once.
		/// </summary>
		public string property_text
		{
			set
			{
				if (value == null || value == "")
				{
					if (_str == null)
						return;

					_str = null;
				}
				else
				{
					if (_str == value)
						return;

					_str = value;
				}


				this._UpdateText();
			}
			get
			{
				return _str;
			}
		}

		/// <summary>
		/// Returns _str, else a non-empty text= value, else null; with text="" and no edits the
		/// result is null.
		/// </summary>
		public string property_value
		{
			get
			{
				if (_str == null && _textprop.IsSet)
				{
					if (_textprop.Value != "")
						return _textprop.Value;
					else
						return null;
				}

				return _str;
			}
		}


		public string property_empty_text
		{
			set
			{
				this.__emptytextprop = value;
			}
		}

		public bool property_changed
		{
			get
			{
				return this._str != null;
			}
		}

		public void method_reset()
		{
			this.property_text = null;
		}
	}

	[ZendazoObject("passwordinput")]
	public class PasswordInputWidget : InputWidget
	{
		[ZendazoConstructor]
		public PasswordInputWidget(Engine engine, LoadContext loadcontext)
			: base(engine,loadcontext, "passwordinput")
		{
		}

		protected override void ChangeInput(PointF? p, SizeF? size)
		{
			this._engine.Window.ChangePasswordInput(p, size);
		}

		protected override void HideInput()
		{
			this._engine.Window.HidePasswordInput();
		}

		protected override void CommitInput()
		{
			this._engine.Window.CommitPasswordInput();
		}

		protected override void ShowInput(Color bg, Color fg, PointF p, SizeF s, string str, SubmitWindowInputHandler cb, WindowInputHandler realtimecb)
		{
			// The two non-null checks tell the window whether next and previous targets exist for
			// Tab and reverse Tab.
			this._engine.Window.ShowPasswordInput(bg, fg, this.MaxChars, p, s, str, _nativefontsize, _explicitactivate, this.ComputeNextWidget() != null, this.ComputePreviousWidget() != null, cb, realtimecb);
		}

		protected override string ProcessText(string text)
		{
			// Each character becomes one bullet, so "abc" shows as three bullets; the placeholder
			// is never masked.
			return new string('•', text.Length);
		}
	}

	[ZendazoObject("textinput")]
	public class TextInputWidget : InputWidget
	{
		[ZendazoConstructor]
		public TextInputWidget(Engine engine, LoadContext loadcontext)
			: base(engine, loadcontext, "textinput")
		{
		}

		protected override void ChangeInput(PointF? p, SizeF? size)
		{
			this._engine.Window.ChangeTextInput(p, size);
		}

		protected override void HideInput()
		{
			this._engine.Window.HideTextInput();
		}

		protected override void CommitInput()
		{
			this._engine.Window.CommitTextInput();
		}

		protected override void ShowInput(Color bg, Color fg, PointF p, SizeF s, string str, SubmitWindowInputHandler cb, WindowInputHandler realtimecb)
		{
			this._engine.Window.ShowTextInput(bg, fg, false, this.MaxChars, p, s, str, _nativefontsize, _explicitactivate, this.ComputeNextWidget() != null, this.ComputePreviousWidget() != null, cb, realtimecb);
		}

	}

	/// <summary>
	/// Holds the scope and the single widget built from a _uitemplate child; Menu stores itself in
	/// that scope as _menuctx.
	/// </summary>
	[ZendazoObject(ScopeVariables = new string[] { "_menuctx" }, ScopingBehavior = ScopingBehavior.Global)]
	public class MenuUiTemplate
	{
		public IScope Scope;
		public Widget Widget;

		[ZendazoConstructor]
		public MenuUiTemplate(IScope scope)
		{
			this.Scope = scope;
		}

		[ZendazoChildObject(Count = ChildCount.One)]
		public void AddChild(Widget c)
		{
			this.Widget = c;
		}
	}

	[ZendazoObject("_menu")]
	public class Menu
		: PopupWidget
	{
		[ZendazoConstructor]
		public Menu(Engine engine, LoadContext loadcontext, IScope scope)
			: base(engine,loadcontext, "_menu")
		{
		}

		/// <summary>
		/// Explicit items and separators fill indices 0 to _explicitchildcount-1, and data items
		/// follow in the order of the data source.
		/// </summary>
		ListDataSource<MenuItemBase> _items = new ListDataSource<MenuItemBase>();

		public ListDataSource<MenuItemBase> property_items { get { return _items; } }


		[ZendazoChildObject("_uitemplate", Count = ChildCount.One)]
		public void AddUITemplate(Template<MenuUiTemplate> template)
		{
			// Each instantiation's widget becomes a child of the popup, and its scope gets this
			// menu as _menuctx.
			var c = template.Instantiate();
			base.AddChild(c.Widget);

			c.Scope.Set("_menuctx", this);
		}


		IDataSource _childdata;

		bool _needsdatasync;
		ReferenceObjectZendazoProperty<IDataSource> _childdataprop;

		[ZendazoProperty("data")]
		public object __childdataprop
		{
			set
			{
				_childdataprop.Set(this, value);
			}
		}

		/// <summary>
		/// Only flags a resync and marks the menu dirty; the sync itself happens in _Update.
		/// </summary>
		void evc_childdatachanged(IDataSource d)
		{
			_needsdatasync = true;
			this.Dirty();
		}

		protected override void _Dispose()
		{
			base._Dispose();
			if (this._childdata != null)
				this._childdata.Changed -= this.evc_childdatachanged;
			_childdataprop.Dispose();

			foreach (var elt in _items)
				elt.Dispose();

			_items.Clear();
		}

		Template<MenuDataItem> _childdataitem;
		[ZendazoChildObject("dataitem", Count = ChildCount.ZeroOrOne)]
		public void AddChildDataItem(Template<MenuDataItem> c)
		{
			_childdataitem = c;
		}

		/// <summary>
		/// Appends the item after all existing items with a new ctx bound to this menu, then
		/// recomputes the has-icon and has-marked flags.
		/// </summary>
		public void AddChildDataItemInstance(MenuDataItem c)
		{
			c.ctx = new MenuDataItemCtx(_loadcontext.ZendazoContext, this);
			this._items.Add(c);
			CheckPropsHas();
			this._NotifyChanged();
		}

		int _explicitchildcount = 0;

		[ZendazoChildObject("item", Count = ChildCount.Zero)]
		public void AddChildMenuItem(MenuItem c)
		{
			// Inserting at the explicit count keeps declared items in declaration order and ahead
			// of any data items already present.
			this._items.Insert(this._explicitchildcount++, c);
			CheckPropsHas();
			this._NotifyChanged();
		}

		[ZendazoChildObject("separator", Count = ChildCount.Zero)]
		public void AddChildSeparator(SeparatorMenuItem c)
		{
			this._items.Insert(this._explicitchildcount++, c);
			CheckPropsHas();
			this._NotifyChanged();
		}

		/// <summary>
		/// This provides any implementation-specific code to recompute this
		/// widget, after it has been marked dirty.
		/// </summary>
		protected override void _Update()
		{
			base._Update();

			// The old source is unsubscribed before the new one is subscribed, and a resync is
			// forced even when the value becomes null.
			if (this._childdataprop.IfDirtyDoClean())
			{
				if (this._childdata != null)
					this._childdata.Changed -= this.evc_childdatachanged;

				if (_childdataprop.Value == null)
				{
					this._childdata = null;
				}
				else
				{
					this._childdata = this._childdataprop.Value;

					if (this._childdata != null)
						this._childdata.Changed += this.evc_childdatachanged;
				}

				_needsdatasync = true;
			}

			if (this._needsdatasync)
			{
				this._needsdatasync = false;

				// Existing data items are reused by position and get the new entry as ctx.Data;
				// items are instantiated only when the list is too short, and leftovers are
				// disposed and removed. With 2 explicit items, 3 data items and a source of 1
				// entry, _items[2] is updated, then _items[3] and _items[4] are removed.
				int index = 0;
				while (this._childdata != null && index < this._childdata.Count)
				{
					if ((index + this._explicitchildcount) >= this._items.Count)
					{
						MenuDataItem c = this._childdataitem.Instantiate();
						this.AddChildDataItemInstance(c);

						((MenuDataItem)this._items[this._items.Count - 1]).ctx.Data = this._childdata[index];
						index++;
					}
					else
					{
						((MenuDataItem)this._items[index + this._explicitchildcount]).ctx.Data = this._childdata[index];
						index++;
					}
				}

				while ((index + this._explicitchildcount) < this._items.Count)
				{
					this._items[index + this._explicitchildcount].Dispose();
					this._items.RemoveAt(index + this._explicitchildcount);
				}
			}

			{
				// Every item, explicit or data, is updated on each pass.
				int index;
				for (index = 0; index < this._items.Count; index++)
					this._items[index].Update();
			}
		}

		bool _hasicon;
		bool _hasmarked;

		public bool property_has_icon { get { return _hasicon; } }
		public bool property_has_marked { get { return _hasmarked; } }

		/// <summary>
		/// Each flag is true when at least one item reports an icon or a marked state.
		/// </summary>
		public void CheckPropsHas()
		{
			_hasicon = _items.Any(x => x.HasIcon());
			_hasmarked = _items.Any(x => x.HasMarked());
		}
	}



	/// <summary>
	/// The ctx object a data item's scripts see, holding the parent menu and the current data
	/// entry.
	/// </summary>
	public class MenuDataItemCtx
		: ScriptObject
	{
		ZendazoContext _sc;
		Menu _parent;
		object _data;

		public MenuDataItemCtx(ZendazoContext sc, Menu parent)
		{
			this._parent = parent;
			this._sc = sc;
		}

		public ZendazoContext ZendazoContext { get { return this._sc; } }

		public Menu property_parent { get { return this._parent; } }
		public object property_data { get { return _data; } }

		public object Data
		{
			set
			{
				// Assigning the same reference or an equal primitive returns without notifying, so
				// a resync that leaves an entry unchanged sends no change notice.
				if (ZendazoDataObject.ReferenceOrPrimitiveEquals(_data, value))
					return;

				_data = value;
				this._sc.NotifyChanged(this);
			}
			get
			{
				return _data;
			}
		}
	}

	[ZendazoObject(ScopeVariables = new string[] { "ctx" }, ScopingBehavior = ScopingBehavior.Global)]
	public class MenuDataItem : MenuItemBase
	{
		public IScope Scope;
		MenuDataItemCtx _ctx;

		// The setter also publishes the ctx in the item's scope under "ctx", where the item's
		// scripts read it.
		public MenuDataItemCtx ctx
		{
			set
			{
				_ctx = value;
				this.Scope.Set("ctx", _ctx);
			}
			get
			{
				return _ctx;
			}
		}

		[ZendazoConstructor]
		public MenuDataItem(LoadContext loadcontext, IScope scope) : base(loadcontext, "dataitem")
		{
			Scope = scope;
		}
	}

	/// <summary>
	/// Declared with an item tag; Menu inserts it among the explicit items, ahead of data items.
	/// </summary>
	[ZendazoObject]
	public class MenuItem : MenuItemBase
	{
		[ZendazoConstructor]
		public MenuItem(LoadContext loadcontext) : base(loadcontext, "item")
		{
		}
	}

	[ZendazoObject]
	public class SeparatorMenuItem : MenuItemBase
	{
		[ZendazoConstructor]
		public SeparatorMenuItem(LoadContext loadcontext) : base(loadcontext, "separator")
		{
		}
	}
}
