/*
 * Builds a modal error dialog showing an exception's message, a full-text details box that starts
 * hidden, and buttons that store an integer Result and end the modal loop. Install hooks the
 * dialog into Application.ExceptionHandler, where Result decides what follows: 0 returns to the
 * caller, 1 rethrows the exception and 2 kills the process. Button fields are captured through
 * Bind(out …) during construction, so the Has…Button properties can later hide or show them.
 */
using System;
using System.Diagnostics;
using GuiKit.Forms;

namespace GuiKit
{
	public class ExceptionDialog : Dialog
	{
		/// <summary>
		/// These are filled by Bind(out ...) in the constructor, and the Has...Button properties
		/// dereference them.
		/// </summary>
		Button ignore, details, _throw;

		/// <summary>
		/// Holds 0 for Ignore or a window close, 1 for Exit and 2 for Save report. The Install
		/// handler reads it after DoModal returns.
		/// </summary>
		public int Result;

		Exception Exception;

		public ExceptionDialog(Exception x) : base()
		{
			Exception = x;

			Title = Translation.T("Error");

			Content = new LinearLayout(Orientation.Vertical)
			{
				Padding = new EdgeInsets(10),
				Spacing = 10,
				InitSubViews = {
					new LinearLayout(Orientation.Horizontal)
					{
						Height = -2,
						Spacing = 10,
						InitSubViews = {
							new SystemIconView (SystemIcon.Error) { MarginTop =6 },
							new LinearLayout(Orientation.Vertical)
							{
								Height =-2,
								Spacing = 10,
								InitSubViews = {
									new Label(Translation.T("Something went wrong")),
									new Label(x.Message) { Width = -1 },
									new TextArea()
									{
										ReadOnly = true,
										Text = x.ToString(),
										Width = -1,
										Height = 120,
										Gone = true,
									}
									.Bind(out var exception_details)
								},
							},
						},
					},
					new LinearLayout(Orientation.Horizontal)
					{
						Spacing = 10,
						Gravity = Gravity.RightCenter,
						Height = -2,
						InitSubViews = {
							new Button(Translation.T("Ignore"))
							{
								// Each button only records its result code; the handler in Install
								// decides what each code means.
								Click = () => CloseResult(0)
							}.Bind(out ignore),
							new Button(Translation.T("Exit"))
							{
								Click = () => CloseResult(1),
								IsDefault = true,
							}.Bind(out _throw),
							new Button(Translation.T("Save report (TODO)"))
							{
								Click = SaveExceptionReport
							},
							new Button(Translation.T("Details..."))
							{
								HasDropArrow = true,
								Click = () => exception_details.Gone = ! exception_details.Gone
							}.Bind(out details),
						},
					},
				},
			};
		}

		public static void Install()
		{
			// Does nothing if a handler is already set, so an existing handler is kept and
			// repeated calls add nothing.
			if (Application.ExceptionHandler != null)
				return;

			Application.ExceptionHandler = (exception, canContinue) =>
			{
				var wnd = new ExceptionDialog(exception);

				wnd.HasThrowButton = true;
				// When the application cannot continue, the Ignore button is hidden.
				wnd.HasIgnoreButton = canContinue;

				// Blocks until CloseResult ends the modal loop.
				wnd.DoModal();

				if (wnd.Result == 1)
				{
					throw exception;
				}
				else if (wnd.Result == 2)
				{
					Process.GetCurrentProcess().Kill();
				}
			};
		}

		void CloseResult(int n)
		{
			// Result is set before EndModal so that it is already in place when DoModal returns.
			this.Result = n;
			EndModal(true);
		}

		public bool HasDetailsButton
		{
			set
			{
				details.Gone = !value;
			}
			get
			{
				return !details.Gone;
			}
		}

		public bool HasIgnoreButton
		{
			set
			{
				ignore.Gone = !value;
			}
			get
			{
				return !ignore.Gone;
			}
		}


		public bool HasThrowButton
		{
			set
			{
				_throw.Gone = !value;
			}
			get
			{
				return !_throw.Gone;
			}
		}

		public override void OnClose()
		{
			// The [x] button is as per ignoring
			CloseResult(0);
		}

		void SaveExceptionReport ()
		{
			// Closes with result 2, which the Install handler answers by killing the process; no
			// report is written here.
			CloseResult(2);
		}
	}
}
