using System;
using System.Drawing;
using System.Windows.Forms;

namespace SheetMetalDxfExporter
{
	public class NotchSettingsWinFormsDesignForm : global::System.Windows.Forms.Form
	{
		private readonly System.Windows.Forms.Timer _previewRefreshTimer = new System.Windows.Forms.Timer { Interval = 16 };

		public NotchSettingsWinFormsDesignForm()
		{
			InitializeComponent();
			this.StartPosition = FormStartPosition.CenterParent;
			ApplyModernVisuals();
			WireRuntimeBehavior();
			LoadSettings();
		}

		private void WireRuntimeBehavior()
		{
			widthTrackBar.Minimum = 1;
			widthTrackBar.Maximum = 100;
			depthTrackBar.Minimum = 1;
			depthTrackBar.Maximum = 100;
			widthTrackBar.TickFrequency = 10;
			depthTrackBar.TickFrequency = 10;
			widthTrackBar.TickStyle = TickStyle.None;
			depthTrackBar.TickStyle = TickStyle.None;

			widthTrackBar.ValueChanged += DimensionTrackBar_ValueChanged;
			depthTrackBar.ValueChanged += DimensionTrackBar_ValueChanged;
			widthTextBox.Leave += NumericTextBox_Leave;
			depthTextBox.Leave += NumericTextBox_Leave;
			widthTextBox.KeyDown += NumericTextBox_KeyDown;
			depthTextBox.KeyDown += NumericTextBox_KeyDown;

			triangleButton.Click += delegate { SelectShape(DxfBendNotchProcessor.NotchShape.Triangle); };
			lineButton.Click += delegate { SelectShape(DxfBendNotchProcessor.NotchShape.Line); };
			roundButton.Click += delegate { SelectShape(DxfBendNotchProcessor.NotchShape.Round); };
			rectangleButton.Click += delegate { SelectShape(DxfBendNotchProcessor.NotchShape.Rectangle); };
			resetButton.Click += ResetButton_Click;
			cancelButton.Click += delegate { this.DialogResult = DialogResult.Cancel; this.Close(); };
			applyButton.Click += ApplyButton_Click;
			previewCanvas.Paint += PreviewCanvas_Paint;
			_previewRefreshTimer.Tick += PreviewRefreshTimer_Tick;
			SheetMetalDxfExporter.Localization.LocalizationManager.LanguageChanged += LocalizationManager_LanguageChanged;
			this.FormClosed += delegate { SheetMetalDxfExporter.Localization.LocalizationManager.LanguageChanged -= LocalizationManager_LanguageChanged; };
		}

		private void LocalizationManager_LanguageChanged()
		{
			if (this.IsDisposed) return;
			ApplyRuntimeText();
			RequestPreviewRefresh();
			legendBox.Invalidate();
			foreach (Button b in new[] { triangleButton, lineButton, roundButton, rectangleButton }) b.Invalidate();
		}

		private void ApplyModernVisuals()
		{
			this.Text = L("NotchSettings");
			this.BackColor = WindowBack;
			rootLayout.BackColor = WindowBack;
			contentLayout.BackColor = WindowBack;
			headerPanel.BackColor = CardBack;
			titleLabel.Text = L("NotchSettings");
			titleLabel.ForeColor = TextPrimary;
			titleLabel.Font = UiFont(10.5f, FontStyle.Bold);
			titleLabel.Location = new Point(28, 18);

			ApplyRoundedPanel(previewCard, CardBack, Border, 14);
			ApplyRoundedPanel(settingsCard, CardBack, Border, 14);
			ApplyPillLabel(previewTitle, L("Preview"));
			ApplyPillLabel(settingsTitle, L("Settings"));
			previewCanvas.BorderStyle = BorderStyle.None;
			previewCanvas.BackColor = CardBack;
			ApplyRoundedPanel(legendBox, CardBack, Border, 10);
			ApplyRoundedPanel(infoBox, SoftBack, Border, 12);
			ApplyRoundedPanel(widthCard, CardBack, Border, 12);
			ApplyRoundedPanel(depthCard, CardBack, Border, 12);
			legendBox.Paint += LegendBox_Paint;

			sheetEdgeLabel.Text = L("SheetEdge");
			bendLineLabel.Text = L("BendLine");
			howItWorksTitle.Text = L("HowItWorksTitle");
			widthHelpLabel.Text = L("HowItWorksWidthSummary");
			depthHelpLabel.Text = L("HowItWorksDepthSummary");
			notchTypeLabel.Text = L("NotchShape");
			widthTitle.Text = L("WidthSettingTitle");
			depthTitle.Text = L("DepthSettingTitle");
			widthDescription.Text = L("WidthSettingDescriptionCompact");
			depthDescription.Text = L("DepthSettingDescriptionCompact");
			widthTitle.Font = UiFont(9.5f, FontStyle.Bold);
			depthTitle.Font = UiFont(9.5f, FontStyle.Bold);
			widthTitle.ForeColor = Primary;
			depthTitle.ForeColor = Green;
			widthDescription.ForeColor = TextSecondary;
			depthDescription.ForeColor = TextSecondary;
			widthDescription.Font = UiFont(8.2f, FontStyle.Regular);
			depthDescription.Font = UiFont(8.2f, FontStyle.Regular);
			widthUnitLabel.ForeColor = TextSecondary;
			depthUnitLabel.ForeColor = TextSecondary;
			StyleTextBox(widthTextBox);
			StyleTextBox(depthTextBox);

			previewTitle.SetBounds(50, 18, 410, 30);
			settingsTitle.SetBounds(38, 18, 330, 30);
			previewCanvas.SetBounds(30, 64, 450, 350);
			legendBox.SetBounds(50, 286, 170, 68);
			infoBox.SetBounds(30, 436, 450, 104);

			widthCard.SetBounds(14, 72, 378, 112);
			depthCard.SetBounds(14, 200, 378, 112);
			notchTypeLabel.SetBounds(16, 330, 120, 20);
			shapeLayout.SetBounds(14, 356, 378, 112);
			resetButton.SetBounds(19, 510, 104, 38);
			cancelButton.SetBounds(144, 510, 104, 38);
			applyButton.SetBounds(266, 510, 120, 38);

			widthTextBox.SetBounds(260, 30, 76, 26);
			widthUnitLabel.Location = new Point(342, 35);
			widthTrackBar.SetBounds(76, 76, 232, 24);
			depthTextBox.SetBounds(260, 30, 76, 26);
			depthUnitLabel.Location = new Point(342, 35);
			depthTrackBar.SetBounds(76, 76, 232, 24);

			foreach (Button b in new[] { resetButton, cancelButton, applyButton }) StyleActionButton(b, b == applyButton);
			foreach (Button b in new[] { triangleButton, lineButton, roundButton, rectangleButton })
			{
				b.Text = "";
				b.Font = UiFont(9f, FontStyle.Bold);
				b.FlatStyle = FlatStyle.Flat;
				b.FlatAppearance.BorderSize = 0;
				b.Paint += ShapeButton_Paint;
				b.Resize += delegate(object s, EventArgs e) { ApplyRoundedRegion((Control)s, 10); };
				ApplyRoundedRegion(b, 10);
			}
			triangleButton.Tag = DxfBendNotchProcessor.NotchShape.Triangle;
			lineButton.Tag = DxfBendNotchProcessor.NotchShape.Line;
			roundButton.Tag = DxfBendNotchProcessor.NotchShape.Round;
			rectangleButton.Tag = DxfBendNotchProcessor.NotchShape.Rectangle;
			EnableSmoothPainting();
			ApplyCompactLayout();
		}

		private void ApplyCompactLayout()
		{
			this.ClientSize = new System.Drawing.Size(760, 540);
			this.Text = L("NotchSettings");
			rootLayout.RowStyles[0].SizeType = SizeType.Absolute; rootLayout.RowStyles[0].Height = 48F;
			rootLayout.RowStyles[1].SizeType = SizeType.Percent; rootLayout.RowStyles[1].Height = 100F;
			rootLayout.RowStyles[2].SizeType = SizeType.Absolute; rootLayout.RowStyles[2].Height = 0F;
			contentLayout.Margin = new Padding(14, 10, 14, 14);
			contentLayout.ColumnStyles[0].SizeType = SizeType.Absolute; contentLayout.ColumnStyles[0].Width = 390F;
			contentLayout.ColumnStyles[1].SizeType = SizeType.Absolute; contentLayout.ColumnStyles[1].Width = 14F;
			contentLayout.ColumnStyles[2].SizeType = SizeType.Percent; contentLayout.ColumnStyles[2].Width = 100F;
			titleLabel.Text = L("NotchSettings");
			titleLabel.Font = UiFont(10f, FontStyle.Bold);
			titleLabel.Location = new Point(24, 15);
			previewTitle.Text = L("Preview"); settingsTitle.Text = L("Settings");
			sheetEdgeLabel.Text = L("SheetEdge"); bendLineLabel.Text = L("BendLine");
			howItWorksTitle.Text = L("HowItWorksTitle"); widthHelpLabel.Text = L("HowItWorksWidthSummary"); depthHelpLabel.Text = L("HowItWorksDepthSummary");
			notchTypeLabel.Text = L("NotchShape"); widthTitle.Text = L("WidthSettingTitle"); depthTitle.Text = L("DepthSettingTitle");
			widthDescription.Text = L("WidthSettingDescriptionCompact"); depthDescription.Text = L("DepthSettingDescriptionCompact");
			resetButton.Text = L("ResetNotch"); cancelButton.Text = L("Cancel"); applyButton.Text = L("Apply");

			previewTitle.SetBounds(22, 14, 346, 26); settingsTitle.SetBounds(18, 14, 292, 26);
			previewCanvas.SetBounds(22, 50, 346, 290);
			legendBox.SetBounds(34, 250, 148, 54);
			infoBox.SetBounds(22, 360, 346, 78);

			widthCard.SetBounds(14, 52, 300, 98); depthCard.SetBounds(14, 162, 300, 98);
			notchTypeLabel.SetBounds(16, 268, 110, 18); shapeLayout.SetBounds(14, 290, 300, 82);
			resetButton.SetBounds(16, 386, 84, 34); cancelButton.SetBounds(108, 386, 84, 34); applyButton.SetBounds(200, 386, 108, 34);

			widthTitle.SetBounds(14, 12, 120, 18); widthDescription.SetBounds(14, 34, 170, 34);
			widthTextBox.SetBounds(196, 20, 62, 24); widthUnitLabel.Location = new Point(266, 25);
			widthTrackBar.SetBounds(14, 70, 232, 24);
			depthTitle.SetBounds(14, 12, 120, 18); depthDescription.SetBounds(14, 34, 170, 34);
			depthTextBox.SetBounds(196, 20, 62, 24); depthUnitLabel.Location = new Point(266, 25);
			depthTrackBar.SetBounds(14, 70, 232, 24);
			howItWorksTitle.SetBounds(14, 10, 110, 16); widthHelpLabel.SetBounds(14, 32, 318, 16); depthHelpLabel.SetBounds(14, 52, 318, 16);
			legendBox.Visible = false;
			sheetEdgeLabel.Visible = false; bendLineLabel.Visible = false;
			widthTitle.Font = UiFont(9f, FontStyle.Bold); depthTitle.Font = UiFont(9f, FontStyle.Bold);
			widthDescription.Font = UiFont(8f, FontStyle.Regular); depthDescription.Font = UiFont(8f, FontStyle.Regular);
			widthUnitLabel.Font = UiFont(8f, FontStyle.Regular); depthUnitLabel.Font = UiFont(8f, FontStyle.Regular);
			notchTypeLabel.Font = UiFont(8.5f, FontStyle.Bold);
			howItWorksTitle.Font = UiFont(8.2f, FontStyle.Bold);
			widthHelpLabel.Font = UiFont(8f, FontStyle.Regular); depthHelpLabel.Font = UiFont(8f, FontStyle.Regular);
			sheetEdgeLabel.Font = UiFont(7.8f, FontStyle.Bold); bendLineLabel.Font = UiFont(7.8f, FontStyle.Bold);
			foreach (var l in new[] { widthTitle, depthTitle, widthDescription, depthDescription, widthUnitLabel, depthUnitLabel, notchTypeLabel }) l.BackColor = CardBack;
			foreach (var l in new[] { howItWorksTitle, widthHelpLabel, depthHelpLabel }) l.BackColor = SoftBack;
			titleLabel.BackColor = CardBack; previewTitle.BackColor = SoftBack; settingsTitle.BackColor = SoftBack;
			ApplyRuntimeText();
			previewTitle.BringToFront(); settingsTitle.BringToFront(); infoBox.BringToFront();
			RequestPreviewRefresh(); legendBox.Invalidate();
			foreach (Button b in new[] { triangleButton, lineButton, roundButton, rectangleButton }) b.Invalidate();
		}

		private void ApplyRuntimeText()
		{
			this.Text = L("NotchSettings");
			titleLabel.Text = L("NotchSettings");
			previewTitle.Text = L("Preview");
			settingsTitle.Text = L("Settings");
			sheetEdgeLabel.Text = L("SheetEdge");
			bendLineLabel.Text = L("BendLine");
			howItWorksTitle.Text = L("HowItWorksTitle");
			widthHelpLabel.Text = L("HowItWorksWidthSummary");
			depthHelpLabel.Text = L("HowItWorksDepthSummary");
			notchTypeLabel.Text = L("NotchShape");
			widthTitle.Text = L("WidthSettingTitle");
			depthTitle.Text = L("DepthSettingTitle");
			widthDescription.Text = L("WidthSettingDescriptionCompact");
			depthDescription.Text = L("DepthSettingDescriptionCompact");
			resetButton.Text = L("ResetNotch");
			cancelButton.Text = L("Cancel");
			applyButton.Text = L("Apply");
			FitActionButtonFonts();
		}

		private static string L(string key)
		{
			return SheetMetalDxfExporter.Localization.LocalizationManager.T(key);
		}

		private void EnableSmoothPainting()
		{
			this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			this.UpdateStyles();
			foreach (Control c in new Control[] { rootLayout, contentLayout, headerPanel, previewCard, settingsCard, previewCanvas, legendBox, infoBox, widthCard, depthCard, shapeLayout, triangleButton, lineButton, roundButton, rectangleButton, resetButton, cancelButton, applyButton })
			{
				EnableDoubleBuffer(c);
			}
		}

		private static void EnableDoubleBuffer(Control control)
		{
			if (control == null) return;
			var property = typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
			if (property != null) property.SetValue(control, true, null);
		}

		private void RequestPreviewRefresh()
		{
			if (_previewRefreshTimer.Enabled) return;
			_previewRefreshTimer.Start();
		}

		private void PreviewRefreshTimer_Tick(object sender, EventArgs e)
		{
			_previewRefreshTimer.Stop();
			previewCanvas.Invalidate();
		}

		private void SetRoundDepthFromWidth()
		{
			double depthMm = TrackBarToMm(widthTrackBar) / 2.0;
			int roundDepth = MmToTrackBarValue(depthTrackBar, depthMm);
			if (depthTrackBar.Value == roundDepth) return;
			bool oldSyncing = _syncing;
			try { _syncing = true; depthTrackBar.Value = roundDepth; }
			finally { _syncing = oldSyncing; }
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			_previewRefreshTimer.Stop();
			_previewRefreshTimer.Dispose();
			base.OnFormClosed(e);
		}

		private void LoadSettings()
		{
			AppSettings settings = AppSettings.Load();
			double widthMm = settings.BendNotchWidthMm > 0 ? settings.BendNotchWidthMm : settings.BendNotchLengthMm;
			double depthMm = settings.BendNotchDepthMm > 0 ? settings.BendNotchDepthMm : settings.BendNotchLengthMm;
			SetTrackBarValue(widthTrackBar, widthMm);
			SetTrackBarValue(depthTrackBar, depthMm);
			_shape = ParseShape(settings.BendNotchShape);
			SyncTextFromTrackBars();
			SelectShape(_shape);
		}

		private void DimensionTrackBar_ValueChanged(object sender, EventArgs e)
		{
			if (_syncing) return;
			if (_shape == DxfBendNotchProcessor.NotchShape.Round) SetRoundDepthFromWidth();
			SyncTextFromTrackBars();
			RequestPreviewRefresh();
		}

		private void NumericTextBox_Leave(object sender, EventArgs e)
		{
			SyncTrackBarsFromText();
		}

		private void NumericTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Enter)
			{
				SyncTrackBarsFromText();
				e.Handled = true;
				e.SuppressKeyPress = true;
			}
		}

		private void SyncTextFromTrackBars()
		{
			widthTextBox.Text = TrackBarToMm(widthTrackBar).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture);
			depthTextBox.Text = EffectiveDepth().ToString("0.0", System.Globalization.CultureInfo.CurrentCulture);
		}

		private void SyncTrackBarsFromText()
		{
			try
			{
				_syncing = true;
				SetTrackBarValue(widthTrackBar, ParseMm(widthTextBox.Text, TrackBarToMm(widthTrackBar)));
				SetTrackBarValue(depthTrackBar, ParseMm(depthTextBox.Text, TrackBarToMm(depthTrackBar)));
				if (_shape == DxfBendNotchProcessor.NotchShape.Round) SetTrackBarValue(depthTrackBar, TrackBarToMm(widthTrackBar) / 2.0);
			}
			finally
			{
				_syncing = false;
			}
			SyncTextFromTrackBars();
			RequestPreviewRefresh();
		}

		private void SelectShape(DxfBendNotchProcessor.NotchShape shape)
		{
			_shape = shape;
			bool showDimensions = shape != DxfBendNotchProcessor.NotchShape.None;
			bool showDepth = showDimensions && shape != DxfBendNotchProcessor.NotchShape.Round;
			widthTrackBar.Enabled = showDimensions;
			widthTextBox.Enabled = showDimensions;
			depthTrackBar.Enabled = showDepth;
			depthTextBox.Enabled = showDepth;
			if (shape == DxfBendNotchProcessor.NotchShape.Round) SetRoundDepthFromWidth();

			StyleShapeButtons();
			SyncTextFromTrackBars();
			RequestPreviewRefresh();
		}

		private void ResetButton_Click(object sender, EventArgs e)
		{
			SetTrackBarValue(widthTrackBar, 1.0);
			SetTrackBarValue(depthTrackBar, 1.0);
			SelectShape(DxfBendNotchProcessor.NotchShape.Triangle);
		}

		private void ApplyButton_Click(object sender, EventArgs e)
		{
			SyncTrackBarsFromText();
			AppSettings settings = AppSettings.Load();
			settings.BendNotchWidthMm = TrackBarToMm(widthTrackBar);
			settings.BendNotchDepthMm = EffectiveDepth();
			settings.BendNotchLengthMm = settings.BendNotchWidthMm;
			settings.BendNotchShape = _shape.ToString();
			settings.DxfOutputMode = _shape == DxfBendNotchProcessor.NotchShape.None ? "SolidWorksDefault" : "NotchedDxf";
			settings.Save();
			this.DialogResult = DialogResult.OK;
			this.Close();
		}

		private double EffectiveDepth()
		{
			return _shape == DxfBendNotchProcessor.NotchShape.Round ? TrackBarToMm(widthTrackBar) / 2.0 : TrackBarToMm(depthTrackBar);
		}

		private void StyleShapeButtons()
		{
			StyleShapeButton(triangleButton, _shape == DxfBendNotchProcessor.NotchShape.Triangle);
			StyleShapeButton(lineButton, _shape == DxfBendNotchProcessor.NotchShape.Line);
			StyleShapeButton(roundButton, _shape == DxfBendNotchProcessor.NotchShape.Round);
			StyleShapeButton(rectangleButton, _shape == DxfBendNotchProcessor.NotchShape.Rectangle);
		}

		private static void StyleShapeButton(Button button, bool selected)
		{
			button.FlatStyle = FlatStyle.Flat;
			button.BackColor = selected ? System.Drawing.Color.FromArgb(30, 58, 95) : System.Drawing.Color.White;
			button.ForeColor = selected ? System.Drawing.Color.White : TextPrimary;
			button.FlatAppearance.BorderColor = selected ? System.Drawing.Color.FromArgb(30, 58, 95) : BorderBlue;
			button.FlatAppearance.BorderSize = selected ? 2 : 1;
			button.Invalidate();
		}

		private void ShapeButton_Paint(object sender, PaintEventArgs e)
		{
			Button button = (Button)sender;
			DxfBendNotchProcessor.NotchShape shape = button.Tag is DxfBendNotchProcessor.NotchShape ? (DxfBendNotchProcessor.NotchShape)button.Tag : DxfBendNotchProcessor.NotchShape.Line;
			bool selected = shape == _shape;
			e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
			Rectangle rect = button.ClientRectangle;
			e.Graphics.Clear(button.Parent != null ? button.Parent.BackColor : CardBack);
			rect.Inflate(-2, -2);
			using (System.Drawing.Drawing2D.GraphicsPath path = RoundedRect(rect, 10))
			using (SolidBrush fill = new SolidBrush(selected ? Primary : CardBack))
			using (Pen border = new Pen(selected ? Primary : BorderBlue, selected ? 2.0f : 1.2f))
			{
				e.Graphics.FillPath(fill, path);
				e.Graphics.DrawPath(border, path);
			}
			Color foreColor = selected ? Color.White : TextPrimary;
			using (var pen = new System.Drawing.Pen(foreColor, 3.0f) { StartCap = System.Drawing.Drawing2D.LineCap.Flat, EndCap = System.Drawing.Drawing2D.LineCap.Flat, LineJoin = System.Drawing.Drawing2D.LineJoin.Miter })
			DrawShapeIcon(e.Graphics, pen, shape, new RectangleF(rect.Left + 13, rect.Top + 13, rect.Width - 26, 30));
			string title = ShapeTitleLocalized(shape);
			using (Font f = UiFont(title.Length >= 10 ? 7.0f : title.Length >= 8 ? 7.5f : 8.2f, FontStyle.Bold))
			using (SolidBrush text = new SolidBrush(foreColor))
			using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near })
				e.Graphics.DrawString(title, f, text, new RectangleF(rect.Left + 3, rect.Top + 54, rect.Width - 6, 24), sf);
		}

		private void LegendBox_Paint(object sender, PaintEventArgs e)
		{
			e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
			using (var boundaryPen = new Pen(TextPrimary, 2.2f))
			using (Pen bendPen = new Pen(AccentBlue, 2.2f))
			using (SolidBrush text = new SolidBrush(TextPrimary))
			using (Font f = UiFont(7.6f, FontStyle.Bold))
			{
				bendPen.DashPattern = new float[] { 5, 4 };
				e.Graphics.DrawLine(boundaryPen, 14, 18, 45, 18);
				e.Graphics.DrawString(L("SheetEdge"), f, text, 56, 11);
				e.Graphics.DrawLine(bendPen, 14, 38, 45, 38);
				e.Graphics.DrawString(L("BendLine"), f, text, 56, 31);
			}
		}

		private void PreviewCanvas_Paint(object sender, PaintEventArgs e)
		{
			DrawPreview(e.Graphics, previewCanvas.ClientRectangle);
		}

		private void DrawPreview(System.Drawing.Graphics g, Rectangle bounds)
		{
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
			g.Clear(Color.White);
			float widthMm = (float)TrackBarToMm(widthTrackBar);
			float depthMm = (float)EffectiveDepth();
			float centerX = bounds.Left + bounds.Width * 0.51f;
			float edgeY = bounds.Top + 78;
			float notchWidthPx = Map(widthMm, 0.1f, 10f, 34f, 136f);
			float notchDepthPx = _shape == DxfBendNotchProcessor.NotchShape.None ? 82f : Map(depthMm, 0.1f, 10f, 26f, 92f);
			float half = notchWidthPx / 2.0f;
			float sheetLeft = bounds.Left + 30;
			float sheetRight = bounds.Right - 30;
			float notchLeft = centerX - half;
			float notchRight = centerX + half;
			float notchBottom = edgeY + notchDepthPx;

			using (var boundaryPen = new Pen(TextPrimary, 3.8f))
			using (var cutPen = new Pen(TextPrimary, 3.8f))
			using (var bendPen = new Pen(AccentBlue, 3.0f) { DashPattern = new float[] { 5, 4 } })
			{
				boundaryPen.StartCap = boundaryPen.EndCap = System.Drawing.Drawing2D.LineCap.Flat;
				cutPen.StartCap = cutPen.EndCap = System.Drawing.Drawing2D.LineCap.Flat;
				cutPen.LineJoin = System.Drawing.Drawing2D.LineJoin.Miter;
				if (_shape == DxfBendNotchProcessor.NotchShape.None)
				{
					g.DrawLine(boundaryPen, sheetLeft, edgeY, sheetRight, edgeY);
					g.DrawLine(cutPen, centerX, edgeY, centerX, edgeY + 92);
					notchBottom = edgeY + 92;
				}
				else
				{
					g.DrawLine(boundaryPen, sheetLeft, edgeY, notchLeft, edgeY);
					g.DrawLine(boundaryPen, notchRight, edgeY, sheetRight, edgeY);
					DrawNotch(g, cutPen, notchLeft, notchRight, centerX, edgeY, notchBottom);
				}

				float bendStart = notchBottom;
				float bendEnd = Math.Max(bendStart + 8, bounds.Bottom - 3);
				g.DrawLine(bendPen, centerX, bendStart, centerX, bendEnd);
			}

			if (_shape != DxfBendNotchProcessor.NotchShape.None)
				DrawDimensions(g, centerX, edgeY, notchLeft, notchRight, notchBottom, widthMm, depthMm);
			DrawPreviewLegend(g, bounds.Left + 18f, bounds.Bottom - 62f);
		}

		private void DrawNotch(System.Drawing.Graphics g, Pen pen, float left, float right, float centerX, float edgeY, float bottom)
		{
			if (_shape == DxfBendNotchProcessor.NotchShape.Round)
			using (var path = new System.Drawing.Drawing2D.GraphicsPath())
			{
				path.AddBezier(left, edgeY, left, bottom, right, bottom, right, edgeY);
				g.DrawPath(pen, path);
			}
			else if (_shape == DxfBendNotchProcessor.NotchShape.Rectangle)
			{ g.DrawLine(pen, left, edgeY, left, bottom); g.DrawLine(pen, left, bottom, right, bottom); g.DrawLine(pen, right, bottom, right, edgeY); }
			else
			{ g.DrawLine(pen, left, edgeY, centerX, bottom); g.DrawLine(pen, centerX, bottom, right, edgeY); }
		}

		private static void DrawDimensions(System.Drawing.Graphics g, float centerX, float edgeY, float left, float right, float bottom, float widthMm, float depthMm)
		{
			Color widthColor = AccentBlue;
			Color depthColor = Color.FromArgb(34, 197, 94);
			using (var widthPen = new Pen(widthColor, 1.8f))
			using (var depthPen = new Pen(depthColor, 1.8f))
			using (var guidePen = new Pen(Color.FromArgb(134, 239, 172), 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
			{
				float widthY = edgeY - 31;
				g.DrawLine(widthPen, left, widthY, right, widthY);
				DrawArrow(g, widthPen, left, widthY, true, false);
				DrawArrow(g, widthPen, right, widthY, true, true);
				DrawPill(g, widthMm.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " mm", widthColor, centerX, widthY - 23, true);

				float depthX = right + 20;
				g.DrawLine(depthPen, depthX, edgeY, depthX, bottom);
				DrawArrow(g, depthPen, depthX, edgeY, false, false);
				DrawArrow(g, depthPen, depthX, bottom, false, true);
				g.DrawLine(guidePen, centerX, bottom, depthX - 4, bottom);
				DrawPill(g, depthMm.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " mm", depthColor, depthX + 34, edgeY + (bottom - edgeY) / 2f, true);
			}
		}

		private static void DrawPreviewLegend(System.Drawing.Graphics g, float x, float y)
		{
			g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
			using (var path = RoundedRect(new System.Drawing.RectangleF(x, y, 140f, 50f), 9f))
			using (var fill = new SolidBrush(CardBack))
			using (var border = new Pen(Border, 1f))
			using (var boundaryPen = new Pen(TextPrimary, 2.2f))
			using (Pen bendPen = new Pen(AccentBlue, 2.2f))
			using (SolidBrush text = new SolidBrush(TextPrimary))
			using (Font f = UiFont(7.5f, FontStyle.Bold))
			{
				bendPen.DashPattern = new float[] { 5, 4 };
				g.FillPath(fill, path);
				g.DrawPath(border, path);
				g.DrawLine(boundaryPen, x + 12, y + 17, x + 42, y + 17);
				g.DrawString(L("SheetEdge"), f, text, x + 52, y + 10);
				g.DrawLine(bendPen, x + 12, y + 35, x + 42, y + 35);
				g.DrawString(L("BendLine"), f, text, x + 52, y + 28);
			}
		}

		private static void DrawArrow(System.Drawing.Graphics g, Pen pen, float x, float y, bool horizontal, bool end)
		{
			if (horizontal)
			{
				float dir = end ? -1 : 1;
				g.DrawLine(pen, x, y, x + dir * 9, y - 5);
				g.DrawLine(pen, x, y, x + dir * 9, y + 5);
			}
			else
			{
				float dir = end ? -1 : 1;
				g.DrawLine(pen, x, y, x - 5, y + dir * 9);
				g.DrawLine(pen, x, y, x + 5, y + dir * 9);
			}
		}

		private static void DrawPill(System.Drawing.Graphics g, string text, Color color, float x, float y, bool centered)
		{
			g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
			using (Font f = UiFont(8.5f, FontStyle.Bold))
			using (var fill = new SolidBrush(Color.White))
			using (var border = new Pen(color, 1f))
			using (var textBrush = new SolidBrush(color))
			{
				System.Drawing.SizeF size = g.MeasureString(text, f);
				float w = size.Width + 18;
				float h = size.Height + 8;
				float left = centered ? x - w / 2 : x;
				float top = y - h / 2;
				using (System.Drawing.Drawing2D.GraphicsPath path = RoundedRect(new System.Drawing.RectangleF(left, top, w, h), 8))
				{
					g.FillPath(fill, path);
					g.DrawPath(border, path);
				}
				g.DrawString(text, f, textBrush, left + 9, top + 4);
			}
		}

		private static System.Drawing.Drawing2D.GraphicsPath RoundedRect(System.Drawing.RectangleF rect, float radius)
		{
			float diameter = radius * 2f;
			System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
			path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
			path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
			path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
			path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
			path.CloseFigure();
			return path;
		}

		private static System.Drawing.Drawing2D.GraphicsPath RoundedRect(Rectangle rect, float radius)
		{
			return RoundedRect(new System.Drawing.RectangleF(rect.Left, rect.Top, rect.Width, rect.Height), radius);
		}

		private static void DrawShapeIcon(System.Drawing.Graphics g, Pen pen, DxfBendNotchProcessor.NotchShape shape, RectangleF bounds)
		{
			float y = bounds.Top + bounds.Height * 0.35f;
			switch (shape)
			{
				case DxfBendNotchProcessor.NotchShape.Line:
					g.DrawLine(pen, bounds.Left + bounds.Width * 0.18f, y, bounds.Right - bounds.Width * 0.18f, y);
					break;
				case DxfBendNotchProcessor.NotchShape.Round:
					g.DrawLine(pen, bounds.Left + bounds.Width * 0.10f, y, bounds.Left + bounds.Width * 0.28f, y);
					using (var path = new System.Drawing.Drawing2D.GraphicsPath())
					{
						path.AddBezier(bounds.Left + bounds.Width * 0.28f, y, bounds.Left + bounds.Width * 0.32f, bounds.Bottom, bounds.Left + bounds.Width * 0.68f, bounds.Bottom, bounds.Left + bounds.Width * 0.72f, y);
						g.DrawPath(pen, path);
					}
					g.DrawLine(pen, bounds.Left + bounds.Width * 0.72f, y, bounds.Right - bounds.Width * 0.10f, y);
					break;
				case DxfBendNotchProcessor.NotchShape.Rectangle:
					g.DrawLine(pen, bounds.Left + bounds.Width * 0.10f, y, bounds.Left + bounds.Width * 0.34f, y);
					g.DrawLine(pen, bounds.Left + bounds.Width * 0.34f, y, bounds.Left + bounds.Width * 0.34f, bounds.Bottom - 4);
					g.DrawLine(pen, bounds.Left + bounds.Width * 0.34f, bounds.Bottom - 4, bounds.Left + bounds.Width * 0.66f, bounds.Bottom - 4);
					g.DrawLine(pen, bounds.Left + bounds.Width * 0.66f, bounds.Bottom - 4, bounds.Left + bounds.Width * 0.66f, y);
					g.DrawLine(pen, bounds.Left + bounds.Width * 0.66f, y, bounds.Right - bounds.Width * 0.10f, y);
					break;
				default:
					g.DrawLine(pen, bounds.Left + bounds.Width * 0.10f, y, bounds.Left + bounds.Width * 0.32f, y);
					g.DrawLine(pen, bounds.Left + bounds.Width * 0.32f, y, bounds.Left + bounds.Width * 0.50f, bounds.Bottom);
					g.DrawLine(pen, bounds.Left + bounds.Width * 0.50f, bounds.Bottom, bounds.Left + bounds.Width * 0.68f, y);
					g.DrawLine(pen, bounds.Left + bounds.Width * 0.68f, y, bounds.Right - bounds.Width * 0.10f, y);
					break;
			}
		}

		private static string ShapeTitleLocalized(DxfBendNotchProcessor.NotchShape shape)
		{
			string key;
			switch (shape)
			{
				case DxfBendNotchProcessor.NotchShape.Line: key = "LineNotch"; break;
				case DxfBendNotchProcessor.NotchShape.Round: key = "RoundNotch"; break;
				case DxfBendNotchProcessor.NotchShape.Rectangle: key = "RectangleNotch"; break;
				default: key = "TriangleNotch"; break;
			}
			return CleanShapeTitle(L(key));
		}

		private static string CleanShapeTitle(string title)
		{
			return (title ?? string.Empty)
				.Replace("△", string.Empty)
				.Replace("─", string.Empty)
				.Replace("—", string.Empty)
				.Replace("◯", string.Empty)
				.Replace("○", string.Empty)
				.Replace("▭", string.Empty)
				.Replace("▫", string.Empty)
				.Trim();
		}

		private static void ApplyRoundedPanel(System.Windows.Forms.Panel panel, System.Drawing.Color back, System.Drawing.Color border, int radius)
		{
			panel.BorderStyle = BorderStyle.None;
			panel.BackColor = panel.Parent != null ? panel.Parent.BackColor : WindowBack;
			panel.Paint += delegate(object s, PaintEventArgs e)
			{
				e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
				Rectangle rect = panel.ClientRectangle;
				rect.Width -= 1;
				rect.Height -= 1;
				using (System.Drawing.Drawing2D.GraphicsPath path = RoundedRect(rect, radius))
				using (SolidBrush fill = new SolidBrush(back))
				using (Pen pen = new Pen(border, 1f))
				{
					e.Graphics.FillPath(fill, path);
					e.Graphics.DrawPath(pen, path);
				}
			};
			panel.Resize += delegate { ApplyRoundedRegion(panel, radius); };
			ApplyRoundedRegion(panel, radius);
		}

		private static void ApplyPillLabel(Label label, string text)
		{
			label.Text = text;
			label.BorderStyle = BorderStyle.None;
			label.BackColor = SoftBack;
			label.ForeColor = TextPrimary;
			label.Font = UiFont(9f, FontStyle.Bold);
			label.Paint += delegate(object s, PaintEventArgs e)
			{
				e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
				Rectangle rect = label.ClientRectangle;
				rect.Width -= 1;
				rect.Height -= 1;
				using (System.Drawing.Drawing2D.GraphicsPath path = RoundedRect(rect, 15))
				using (SolidBrush fill = new SolidBrush(SoftBack))
				using (Pen border = new Pen(Border, 1f))
				using (SolidBrush text = new SolidBrush(TextPrimary))
				using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
				{
					e.Graphics.FillPath(fill, path);
					e.Graphics.DrawPath(border, path);
					e.Graphics.DrawString(label.Text, label.Font, text, rect, format);
				}
			};
		}

		private static void StyleTextBox(TextBox textBox)
		{
			textBox.BorderStyle = BorderStyle.FixedSingle;
			textBox.BackColor = System.Drawing.Color.White;
			textBox.ForeColor = TextPrimary;
			textBox.Font = UiFont(9f, FontStyle.Regular);
			textBox.TextAlign = HorizontalAlignment.Center;
		}

		private void FitActionButtonFonts()
		{
			foreach (Button button in new[] { resetButton, cancelButton, applyButton })
			{
				float size = 8.5f;
				using (Font test = UiFont(size, FontStyle.Bold))
				{
					if (System.Windows.Forms.TextRenderer.MeasureText(button.Text, test).Width > button.Width - 12)
						size = 7.6f;
				}
				Font previous = button.Font;
				button.Font = UiFont(size, FontStyle.Bold);
				previous.Dispose();
				button.Invalidate();
			}
		}

		private static void StyleActionButton(Button button, bool primary)
		{
			button.FlatStyle = FlatStyle.Flat;
			button.Font = UiFont(9f, primary ? FontStyle.Bold : FontStyle.Regular);
			button.BackColor = primary ? Primary : CardBack;
			button.ForeColor = primary ? Color.White : TextPrimary;
			button.UseVisualStyleBackColor = false;
			button.FlatAppearance.BorderColor = primary ? Primary : CardBack;
			button.FlatAppearance.BorderSize = 0;
			button.FlatAppearance.MouseDownBackColor = primary ? System.Drawing.Color.FromArgb(24, 64, 112) : SoftBack;
			button.FlatAppearance.MouseOverBackColor = primary ? System.Drawing.Color.FromArgb(35, 92, 154) : SoftBack;
			button.Paint += ActionButton_Paint;
			button.Resize += delegate { ApplyRoundedRegion(button, 9); };
			ApplyRoundedRegion(button, 9);
		}

		private static void ActionButton_Paint(object sender, PaintEventArgs e)
		{
			Button button = (Button)sender;
			bool primary = button.ForeColor.ToArgb() == Color.White.ToArgb();
			e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
			e.Graphics.Clear(button.Parent != null ? button.Parent.BackColor : CardBack);
			Rectangle rect = button.ClientRectangle;
			rect.Inflate(-1, -1);
			using (System.Drawing.Drawing2D.GraphicsPath path = RoundedRect(rect, 9))
			using (SolidBrush fill = new SolidBrush(primary ? Primary : CardBack))
			using (Pen border = new Pen(primary ? Primary : Border, 1f))
			using (SolidBrush text = new SolidBrush(primary ? Color.White : TextPrimary))
			using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
			{
				e.Graphics.FillPath(fill, path);
				e.Graphics.DrawPath(border, path);
				e.Graphics.DrawString(button.Text, button.Font, text, rect, format);
			}
		}

		private static void ApplyRoundedRegion(Control control, int radius)
		{
			if (control.Width <= 0 || control.Height <= 0) return;
			using (System.Drawing.Drawing2D.GraphicsPath path = RoundedRect(new Rectangle(0, 0, control.Width, control.Height), radius))
				control.Region = new System.Drawing.Region(path);
		}

		private static Font UiFont(float size, FontStyle style = FontStyle.Regular)
		{
			return new Font("Segoe UI", size, style);
		}

		private static DxfBendNotchProcessor.NotchShape ParseShape(string value)
		{
			if (string.Equals(value, "Line", StringComparison.OrdinalIgnoreCase))
				return DxfBendNotchProcessor.NotchShape.Line;
			if (string.Equals(value, "Round", StringComparison.OrdinalIgnoreCase))
				return DxfBendNotchProcessor.NotchShape.Round;
			if (string.Equals(value, "Rectangle", StringComparison.OrdinalIgnoreCase))
				return DxfBendNotchProcessor.NotchShape.Rectangle;
			return DxfBendNotchProcessor.NotchShape.Triangle;
		}

		private static double TrackBarToMm(TrackBar trackBar)
		{
			return Clamp(trackBar.Value / 10.0, 0.1, 10.0);
		}

		private static void SetTrackBarValue(TrackBar trackBar, double mm)
		{
			int value = MmToTrackBarValue(trackBar, mm);
			if (trackBar.Value != value) trackBar.Value = value;
		}

		private static int MmToTrackBarValue(TrackBar trackBar, double mm)
		{
			int value = (int)Math.Round(Clamp(mm, 0.1, 10.0) * 10.0);
			return Math.Max(trackBar.Minimum, Math.Min(trackBar.Maximum, value));
		}

		private static double ParseMm(string text, double fallback)
		{
			double value;
			if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value))
				return Clamp(value, 0.1, 10.0);
			if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
				return Clamp(value, 0.1, 10.0);
			return fallback;
		}

		private static double Clamp(double value, double min, double max)
		{
			if (value < min) return min;
			if (value > max) return max;
			return value;
		}

		private static float Map(float value, float inMin, float inMax, float outMin, float outMax)
		{
			value = Math.Max(inMin, Math.Min(inMax, value));
			return outMin + (value - inMin) / (inMax - inMin) * (outMax - outMin);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.contentLayout = new System.Windows.Forms.TableLayoutPanel();
			this.settingsCard = new System.Windows.Forms.Panel();
			this.shapeLayout = new System.Windows.Forms.TableLayoutPanel();
			this.rectangleButton = new System.Windows.Forms.Button();
			this.roundButton = new System.Windows.Forms.Button();
			this.lineButton = new System.Windows.Forms.Button();
			this.triangleButton = new System.Windows.Forms.Button();
			this.notchTypeLabel = new System.Windows.Forms.Label();
			this.depthCard = new System.Windows.Forms.Panel();
			this.depthUnitLabel = new System.Windows.Forms.Label();
			this.depthTextBox = new System.Windows.Forms.TextBox();
			this.depthTrackBar = new System.Windows.Forms.TrackBar();
			this.depthDescription = new System.Windows.Forms.Label();
			this.depthTitle = new System.Windows.Forms.Label();
			this.widthCard = new System.Windows.Forms.Panel();
			this.widthUnitLabel = new System.Windows.Forms.Label();
			this.widthTextBox = new System.Windows.Forms.TextBox();
			this.widthTrackBar = new System.Windows.Forms.TrackBar();
			this.widthDescription = new System.Windows.Forms.Label();
			this.widthTitle = new System.Windows.Forms.Label();
			this.settingsTitle = new System.Windows.Forms.Label();
			this.resetButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.applyButton = new System.Windows.Forms.Button();
			this.previewCard = new System.Windows.Forms.Panel();
			this.infoBox = new System.Windows.Forms.Panel();
			this.depthHelpLabel = new System.Windows.Forms.Label();
			this.widthHelpLabel = new System.Windows.Forms.Label();
			this.howItWorksTitle = new System.Windows.Forms.Label();
			this.legendBox = new System.Windows.Forms.Panel();
			this.bendLineLabel = new System.Windows.Forms.Label();
			this.sheetEdgeLabel = new System.Windows.Forms.Label();
			this.previewCanvas = new System.Windows.Forms.Panel();
			this.previewTitle = new System.Windows.Forms.Label();
			this.headerPanel = new System.Windows.Forms.Panel();
			this.titleLabel = new System.Windows.Forms.Label();
			this.rootLayout = new System.Windows.Forms.TableLayoutPanel();
			this.contentLayout.SuspendLayout();
			this.settingsCard.SuspendLayout();
			this.shapeLayout.SuspendLayout();
			this.depthCard.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.depthTrackBar)).BeginInit();
			this.widthCard.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.widthTrackBar)).BeginInit();
			this.previewCard.SuspendLayout();
			this.infoBox.SuspendLayout();
			this.legendBox.SuspendLayout();
			this.headerPanel.SuspendLayout();
			this.rootLayout.SuspendLayout();
			this.SuspendLayout();
			// 
			// contentLayout
			// 
			this.contentLayout.ColumnCount = 3;
			this.contentLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 390F));
			this.contentLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 14F));
			this.contentLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.contentLayout.Controls.Add(this.previewCard, 0, 0);
			this.contentLayout.Controls.Add(this.settingsCard, 2, 0);
			this.contentLayout.Dock = System.Windows.Forms.DockStyle.Fill;
			this.contentLayout.Location = new System.Drawing.Point(14, 58);
			this.contentLayout.Margin = new System.Windows.Forms.Padding(14, 10, 14, 14);
			this.contentLayout.Name = "contentLayout";
			this.contentLayout.RowCount = 1;
			this.contentLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.contentLayout.Size = new System.Drawing.Size(732, 468);
			this.contentLayout.TabIndex = 1;
			// 
			// settingsCard
			// 
			this.settingsCard.BackColor = System.Drawing.Color.White;
			this.settingsCard.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.settingsCard.Controls.Add(this.applyButton);
			this.settingsCard.Controls.Add(this.cancelButton);
			this.settingsCard.Controls.Add(this.resetButton);
			this.settingsCard.Controls.Add(this.settingsTitle);
			this.settingsCard.Controls.Add(this.widthCard);
			this.settingsCard.Controls.Add(this.depthCard);
			this.settingsCard.Controls.Add(this.notchTypeLabel);
			this.settingsCard.Controls.Add(this.shapeLayout);
			this.settingsCard.Dock = System.Windows.Forms.DockStyle.Fill;
			this.settingsCard.Location = new System.Drawing.Point(404, 0);
			this.settingsCard.Margin = new System.Windows.Forms.Padding(0);
			this.settingsCard.Name = "settingsCard";
			this.settingsCard.Size = new System.Drawing.Size(328, 468);
			this.settingsCard.TabIndex = 1;
			// 
			// shapeLayout
			// 
			this.shapeLayout.ColumnCount = 4;
			this.shapeLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
			this.shapeLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
			this.shapeLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
			this.shapeLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
			this.shapeLayout.Controls.Add(this.triangleButton, 0, 0);
			this.shapeLayout.Controls.Add(this.lineButton, 1, 0);
			this.shapeLayout.Controls.Add(this.roundButton, 2, 0);
			this.shapeLayout.Controls.Add(this.rectangleButton, 3, 0);
			this.shapeLayout.Location = new System.Drawing.Point(14, 262);
			this.shapeLayout.Name = "shapeLayout";
			this.shapeLayout.RowCount = 1;
			this.shapeLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.shapeLayout.Size = new System.Drawing.Size(300, 88);
			this.shapeLayout.TabIndex = 4;
			// 
			// rectangleButton
			// 
			this.rectangleButton.Dock = System.Windows.Forms.DockStyle.Fill;
			this.rectangleButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.rectangleButton.Location = new System.Drawing.Point(225, 0);
			this.rectangleButton.Margin = new System.Windows.Forms.Padding(0);
			this.rectangleButton.Name = "rectangleButton";
			this.rectangleButton.Size = new System.Drawing.Size(75, 88);
			this.rectangleButton.TabIndex = 3;
			this.rectangleButton.Text = "▱\r\nDikdörtgen";
			// 
			// roundButton
			// 
			this.roundButton.Dock = System.Windows.Forms.DockStyle.Fill;
			this.roundButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.roundButton.Location = new System.Drawing.Point(150, 0);
			this.roundButton.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
			this.roundButton.Name = "roundButton";
			this.roundButton.Size = new System.Drawing.Size(67, 88);
			this.roundButton.TabIndex = 2;
			this.roundButton.Text = "∪\r\nYuvarlak";
			// 
			// lineButton
			// 
			this.lineButton.Dock = System.Windows.Forms.DockStyle.Fill;
			this.lineButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.lineButton.Location = new System.Drawing.Point(75, 0);
			this.lineButton.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
			this.lineButton.Name = "lineButton";
			this.lineButton.Size = new System.Drawing.Size(67, 88);
			this.lineButton.TabIndex = 1;
			this.lineButton.Text = "—\r\nDüz";
			// 
			// triangleButton
			// 
			this.triangleButton.BackColor = System.Drawing.Color.FromArgb(30, 58, 95);
			this.triangleButton.Dock = System.Windows.Forms.DockStyle.Fill;
			this.triangleButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.triangleButton.ForeColor = System.Drawing.Color.White;
			this.triangleButton.Location = new System.Drawing.Point(0, 0);
			this.triangleButton.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
			this.triangleButton.Name = "triangleButton";
			this.triangleButton.Size = new System.Drawing.Size(67, 88);
			this.triangleButton.TabIndex = 0;
			this.triangleButton.Text = "▽\r\nÜçgen";
			this.triangleButton.UseVisualStyleBackColor = false;
			// 
			// notchTypeLabel
			// 
			this.notchTypeLabel.AutoSize = true;
			this.notchTypeLabel.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
			this.notchTypeLabel.Location = new System.Drawing.Point(16, 240);
			this.notchTypeLabel.Name = "notchTypeLabel";
			this.notchTypeLabel.Size = new System.Drawing.Size(67, 15);
			this.notchTypeLabel.TabIndex = 3;
			this.notchTypeLabel.Text = "Çentik tipi:";
			// 
			// depthCard
			// 
			this.depthCard.BackColor = System.Drawing.Color.White;
			this.depthCard.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.depthCard.Controls.Add(this.depthTitle);
			this.depthCard.Controls.Add(this.depthDescription);
			this.depthCard.Controls.Add(this.depthTrackBar);
			this.depthCard.Controls.Add(this.depthTextBox);
			this.depthCard.Controls.Add(this.depthUnitLabel);
			this.depthCard.Location = new System.Drawing.Point(14, 146);
			this.depthCard.Name = "depthCard";
			this.depthCard.Size = new System.Drawing.Size(300, 82);
			this.depthCard.TabIndex = 2;
			// 
			// depthUnitLabel
			// 
			this.depthUnitLabel.AutoSize = true;
			this.depthUnitLabel.Location = new System.Drawing.Point(342, 38);
			this.depthUnitLabel.Name = "depthUnitLabel";
			this.depthUnitLabel.Size = new System.Drawing.Size(29, 15);
			this.depthUnitLabel.TabIndex = 4;
			this.depthUnitLabel.Text = "mm";
			// 
			// depthTextBox
			// 
			this.depthTextBox.Location = new System.Drawing.Point(262, 34);
			this.depthTextBox.Name = "depthTextBox";
			this.depthTextBox.Size = new System.Drawing.Size(74, 23);
			this.depthTextBox.TabIndex = 3;
			this.depthTextBox.Text = "5.0";
			this.depthTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			// 
			// depthTrackBar
			// 
			this.depthTrackBar.Location = new System.Drawing.Point(76, 72);
			this.depthTrackBar.Maximum = 100;
			this.depthTrackBar.Minimum = 1;
			this.depthTrackBar.Name = "depthTrackBar";
			this.depthTrackBar.Size = new System.Drawing.Size(170, 45);
			this.depthTrackBar.TabIndex = 2;
			this.depthTrackBar.TickFrequency = 10;
			this.depthTrackBar.Value = 50;
			// 
			// depthDescription
			// 
			this.depthDescription.Location = new System.Drawing.Point(76, 40);
			this.depthDescription.Name = "depthDescription";
			this.depthDescription.Size = new System.Drawing.Size(168, 34);
			this.depthDescription.TabIndex = 1;
			this.depthDescription.Text = "Sac kenarından çentik dibine olan düşey mesafe.";
			// 
			// depthTitle
			// 
			this.depthTitle.AutoSize = true;
			this.depthTitle.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
			this.depthTitle.ForeColor = System.Drawing.Color.FromArgb(34, 197, 94);
			this.depthTitle.Location = new System.Drawing.Point(76, 18);
			this.depthTitle.Name = "depthTitle";
			this.depthTitle.Size = new System.Drawing.Size(71, 15);
			this.depthTitle.TabIndex = 0;
			this.depthTitle.Text = "Derinlik (D)";
			// 
			// widthCard
			// 
			this.widthCard.BackColor = System.Drawing.Color.White;
			this.widthCard.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.widthCard.Controls.Add(this.widthTitle);
			this.widthCard.Controls.Add(this.widthDescription);
			this.widthCard.Controls.Add(this.widthTrackBar);
			this.widthCard.Controls.Add(this.widthTextBox);
			this.widthCard.Controls.Add(this.widthUnitLabel);
			this.widthCard.Location = new System.Drawing.Point(14, 72);
			this.widthCard.Name = "widthCard";
			this.widthCard.Size = new System.Drawing.Size(300, 82);
			this.widthCard.TabIndex = 1;
			// 
			// widthUnitLabel
			// 
			this.widthUnitLabel.AutoSize = true;
			this.widthUnitLabel.Location = new System.Drawing.Point(342, 38);
			this.widthUnitLabel.Name = "widthUnitLabel";
			this.widthUnitLabel.Size = new System.Drawing.Size(29, 15);
			this.widthUnitLabel.TabIndex = 4;
			this.widthUnitLabel.Text = "mm";
			// 
			// widthTextBox
			// 
			this.widthTextBox.Location = new System.Drawing.Point(262, 34);
			this.widthTextBox.Name = "widthTextBox";
			this.widthTextBox.Size = new System.Drawing.Size(74, 23);
			this.widthTextBox.TabIndex = 3;
			this.widthTextBox.Text = "5.0";
			this.widthTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			// 
			// widthTrackBar
			// 
			this.widthTrackBar.Location = new System.Drawing.Point(76, 72);
			this.widthTrackBar.Maximum = 100;
			this.widthTrackBar.Minimum = 1;
			this.widthTrackBar.Name = "widthTrackBar";
			this.widthTrackBar.Size = new System.Drawing.Size(170, 45);
			this.widthTrackBar.TabIndex = 2;
			this.widthTrackBar.TickFrequency = 10;
			this.widthTrackBar.Value = 50;
			// 
			// widthDescription
			// 
			this.widthDescription.Location = new System.Drawing.Point(76, 40);
			this.widthDescription.Name = "widthDescription";
			this.widthDescription.Size = new System.Drawing.Size(168, 34);
			this.widthDescription.TabIndex = 1;
			this.widthDescription.Text = "Çentiğin yatay mesafesi.";
			// 
			// widthTitle
			// 
			this.widthTitle.AutoSize = true;
			this.widthTitle.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
			this.widthTitle.ForeColor = System.Drawing.Color.FromArgb(37, 99, 235);
			this.widthTitle.Location = new System.Drawing.Point(76, 18);
			this.widthTitle.Name = "widthTitle";
			this.widthTitle.Size = new System.Drawing.Size(74, 15);
			this.widthTitle.TabIndex = 0;
			this.widthTitle.Text = "Genişlik (W)";
			// 
			// settingsTitle
			// 
			this.settingsTitle.BackColor = System.Drawing.Color.FromArgb(241, 245, 249);
			this.settingsTitle.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.settingsTitle.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
			this.settingsTitle.Location = new System.Drawing.Point(14, 18);
			this.settingsTitle.Name = "settingsTitle";
			this.settingsTitle.Size = new System.Drawing.Size(292, 26);
			this.settingsTitle.TabIndex = 0;
			this.settingsTitle.Text = "Ayarlar";
			this.settingsTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// resetButton
			// 
			this.resetButton.Location = new System.Drawing.Point(18, 382);
			this.resetButton.Name = "resetButton";
			this.resetButton.Size = new System.Drawing.Size(82, 34);
			this.resetButton.TabIndex = 0;
			this.resetButton.Text = "Sıfırla";
			// 
			// cancelButton
			// 
			this.cancelButton.Location = new System.Drawing.Point(110, 382);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(82, 34);
			this.cancelButton.TabIndex = 1;
			this.cancelButton.Text = "İptal";
			// 
			// applyButton
			// 
			this.applyButton.BackColor = System.Drawing.Color.FromArgb(30, 58, 95);
			this.applyButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.applyButton.ForeColor = System.Drawing.Color.White;
			this.applyButton.Location = new System.Drawing.Point(202, 382);
			this.applyButton.Name = "applyButton";
			this.applyButton.Size = new System.Drawing.Size(106, 34);
			this.applyButton.TabIndex = 2;
			this.applyButton.Text = "Uygula";
			this.applyButton.UseVisualStyleBackColor = false;
			// 
			// previewCard
			// 
			this.previewCard.BackColor = System.Drawing.Color.White;
			this.previewCard.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.previewCard.Controls.Add(this.previewTitle);
			this.previewCard.Controls.Add(this.previewCanvas);
			this.previewCard.Controls.Add(this.legendBox);
			this.previewCard.Controls.Add(this.infoBox);
			this.previewCard.Dock = System.Windows.Forms.DockStyle.Fill;
			this.previewCard.Location = new System.Drawing.Point(0, 0);
			this.previewCard.Margin = new System.Windows.Forms.Padding(0);
			this.previewCard.Name = "previewCard";
			this.previewCard.Size = new System.Drawing.Size(390, 468);
			this.previewCard.TabIndex = 0;
			// 
			// infoBox
			// 
			this.infoBox.BackColor = System.Drawing.Color.FromArgb(248, 251, 255);
			this.infoBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.infoBox.Controls.Add(this.howItWorksTitle);
			this.infoBox.Controls.Add(this.widthHelpLabel);
			this.infoBox.Controls.Add(this.depthHelpLabel);
			this.infoBox.Location = new System.Drawing.Point(22, 330);
			this.infoBox.Name = "infoBox";
			this.infoBox.Size = new System.Drawing.Size(346, 78);
			this.infoBox.TabIndex = 3;
			// 
			// depthHelpLabel
			// 
			this.depthHelpLabel.AutoSize = true;
			this.depthHelpLabel.Location = new System.Drawing.Point(16, 66);
			this.depthHelpLabel.Name = "depthHelpLabel";
			this.depthHelpLabel.Size = new System.Drawing.Size(327, 15);
			this.depthHelpLabel.TabIndex = 2;
			this.depthHelpLabel.Text = "Derinlik (D): sac kenarından çentik dibine olan kesimi belirler.";
			// 
			// widthHelpLabel
			// 
			this.widthHelpLabel.AutoSize = true;
			this.widthHelpLabel.Location = new System.Drawing.Point(16, 42);
			this.widthHelpLabel.Name = "widthHelpLabel";
			this.widthHelpLabel.Size = new System.Drawing.Size(242, 15);
			this.widthHelpLabel.TabIndex = 1;
			this.widthHelpLabel.Text = "Genişlik (W): çentiğin yatay açıklığını belirler.";
			// 
			// howItWorksTitle
			// 
			this.howItWorksTitle.AutoSize = true;
			this.howItWorksTitle.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
			this.howItWorksTitle.Location = new System.Drawing.Point(16, 14);
			this.howItWorksTitle.Name = "howItWorksTitle";
			this.howItWorksTitle.Size = new System.Drawing.Size(67, 15);
			this.howItWorksTitle.TabIndex = 0;
			this.howItWorksTitle.Text = "Nasıl çalışır";
			// 
			// legendBox
			// 
			this.legendBox.BackColor = System.Drawing.Color.White;
			this.legendBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.legendBox.Controls.Add(this.sheetEdgeLabel);
			this.legendBox.Controls.Add(this.bendLineLabel);
			this.legendBox.Location = new System.Drawing.Point(34, 234);
			this.legendBox.Name = "legendBox";
			this.legendBox.Size = new System.Drawing.Size(148, 54);
			this.legendBox.TabIndex = 2;
			// 
			// bendLineLabel
			// 
			this.bendLineLabel.AutoSize = true;
			this.bendLineLabel.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold);
			this.bendLineLabel.Location = new System.Drawing.Point(62, 42);
			this.bendLineLabel.Name = "bendLineLabel";
			this.bendLineLabel.Size = new System.Drawing.Size(72, 13);
			this.bendLineLabel.TabIndex = 1;
			this.bendLineLabel.Text = "Büküm Hattı";
			// 
			// sheetEdgeLabel
			// 
			this.sheetEdgeLabel.AutoSize = true;
			this.sheetEdgeLabel.Font = new System.Drawing.Font("Segoe UI", 8F, System.Drawing.FontStyle.Bold);
			this.sheetEdgeLabel.Location = new System.Drawing.Point(62, 16);
			this.sheetEdgeLabel.Name = "sheetEdgeLabel";
			this.sheetEdgeLabel.Size = new System.Drawing.Size(60, 13);
			this.sheetEdgeLabel.TabIndex = 0;
			this.sheetEdgeLabel.Text = "Sac Kenarı";
			// 
			// previewCanvas
			// 
			this.previewCanvas.BackColor = System.Drawing.Color.White;
			this.previewCanvas.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.previewCanvas.Location = new System.Drawing.Point(22, 50);
			this.previewCanvas.Name = "previewCanvas";
			this.previewCanvas.Size = new System.Drawing.Size(346, 260);
			this.previewCanvas.TabIndex = 1;
			// 
			// previewTitle
			// 
			this.previewTitle.BackColor = System.Drawing.Color.FromArgb(241, 245, 249);
			this.previewTitle.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.previewTitle.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
			this.previewTitle.Location = new System.Drawing.Point(22, 14);
			this.previewTitle.Name = "previewTitle";
			this.previewTitle.Size = new System.Drawing.Size(346, 26);
			this.previewTitle.TabIndex = 0;
			this.previewTitle.Text = "Önizleme";
			this.previewTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// headerPanel
			// 
			this.headerPanel.BackColor = System.Drawing.Color.White;
			this.headerPanel.Controls.Add(this.titleLabel);
			this.headerPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.headerPanel.Location = new System.Drawing.Point(0, 0);
			this.headerPanel.Margin = new System.Windows.Forms.Padding(0);
			this.headerPanel.Name = "headerPanel";
			this.headerPanel.Size = new System.Drawing.Size(760, 48);
			this.headerPanel.TabIndex = 0;
			// 
			// titleLabel
			// 
			this.titleLabel.AutoSize = true;
			this.titleLabel.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
			this.titleLabel.Location = new System.Drawing.Point(24, 15);
			this.titleLabel.Name = "titleLabel";
			this.titleLabel.Size = new System.Drawing.Size(109, 19);
			this.titleLabel.TabIndex = 0;
			this.titleLabel.Text = "Çentik Ayarları";
			// 
			// rootLayout
			// 
			this.rootLayout.ColumnCount = 1;
			this.rootLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.rootLayout.Controls.Add(this.headerPanel, 0, 0);
			this.rootLayout.Controls.Add(this.contentLayout, 0, 1);
			this.rootLayout.Dock = System.Windows.Forms.DockStyle.Fill;
			this.rootLayout.Location = new System.Drawing.Point(0, 0);
			this.rootLayout.Name = "rootLayout";
			this.rootLayout.RowCount = 3;
			this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 48F));
			this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.rootLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 0F));
			this.rootLayout.Size = new System.Drawing.Size(760, 540);
			this.rootLayout.TabIndex = 0;
			// 
			// NotchSettingsWinFormsDesignForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.FromArgb(248, 250, 252);
			this.ClientSize = new System.Drawing.Size(760, 540);
			this.Controls.Add(this.rootLayout);
			this.Font = new System.Drawing.Font("Segoe UI", 9F);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "NotchSettingsWinFormsDesignForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Çentik Ayarları";
			this.contentLayout.ResumeLayout(false);
			this.settingsCard.ResumeLayout(false);
			this.settingsCard.PerformLayout();
			this.shapeLayout.ResumeLayout(false);
			this.depthCard.ResumeLayout(false);
			this.depthCard.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.depthTrackBar)).EndInit();
			this.widthCard.ResumeLayout(false);
			this.widthCard.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.widthTrackBar)).EndInit();
			this.previewCard.ResumeLayout(false);
			this.infoBox.ResumeLayout(false);
			this.infoBox.PerformLayout();
			this.legendBox.ResumeLayout(false);
			this.legendBox.PerformLayout();
			this.headerPanel.ResumeLayout(false);
			this.headerPanel.PerformLayout();
			this.rootLayout.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		private static readonly Color WindowBack = Color.FromArgb(246, 248, 251);
		private static readonly Color CardBack = Color.White;
		private static readonly Color SoftBack = Color.FromArgb(248, 251, 255);
		private static readonly Color Border = Color.FromArgb(221, 229, 239);
		private static readonly Color BorderBlue = Color.FromArgb(147, 197, 253);
		private static readonly Color Primary = Color.FromArgb(31, 78, 133);
		private static readonly Color AccentBlue = Color.FromArgb(37, 99, 235);
		private static readonly Color Green = Color.FromArgb(22, 163, 74);
		private static readonly Color TextPrimary = Color.FromArgb(15, 23, 42);
		private static readonly Color TextSecondary = Color.FromArgb(71, 85, 105);

		private DxfBendNotchProcessor.NotchShape _shape;
		private bool _syncing;
		private System.ComponentModel.IContainer components = null;

		private System.Windows.Forms.TableLayoutPanel contentLayout;
		private System.Windows.Forms.Panel previewCard;
		private System.Windows.Forms.Label previewTitle;
		private System.Windows.Forms.Panel previewCanvas;
		private System.Windows.Forms.Panel legendBox;
		private System.Windows.Forms.Label sheetEdgeLabel;
		private System.Windows.Forms.Label bendLineLabel;
		private System.Windows.Forms.Panel infoBox;
		private System.Windows.Forms.Label howItWorksTitle;
		private System.Windows.Forms.Label widthHelpLabel;
		private System.Windows.Forms.Label depthHelpLabel;
		private System.Windows.Forms.Panel settingsCard;
		private System.Windows.Forms.Button applyButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button resetButton;
		private System.Windows.Forms.Label settingsTitle;
		private System.Windows.Forms.Panel widthCard;
		private System.Windows.Forms.Label widthTitle;
		private System.Windows.Forms.Label widthDescription;
		private System.Windows.Forms.TrackBar widthTrackBar;
		private System.Windows.Forms.TextBox widthTextBox;
		private System.Windows.Forms.Label widthUnitLabel;
		private System.Windows.Forms.Panel depthCard;
		private System.Windows.Forms.Label depthTitle;
		private System.Windows.Forms.Label depthDescription;
		private System.Windows.Forms.TrackBar depthTrackBar;
		private System.Windows.Forms.TextBox depthTextBox;
		private System.Windows.Forms.Label depthUnitLabel;
		private System.Windows.Forms.Label notchTypeLabel;
		private System.Windows.Forms.TableLayoutPanel shapeLayout;
		private System.Windows.Forms.Button triangleButton;
		private System.Windows.Forms.Button lineButton;
		private System.Windows.Forms.Button roundButton;
		private System.Windows.Forms.Button rectangleButton;
		private System.Windows.Forms.Panel headerPanel;
		private System.Windows.Forms.Label titleLabel;
		private System.Windows.Forms.TableLayoutPanel rootLayout;
	}
}
