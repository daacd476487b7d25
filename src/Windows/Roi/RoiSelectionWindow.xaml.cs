using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Solraro.App.Services.Display;

namespace Solraro.App.Windows.Roi
{
    /// <summary>
    /// Finestra fullscreen per la selezione interattiva della ROI (Region of Interest) per il rilevamento OCR.
    /// Supporta disegno, movimento e ridimensionamento dell'area.
    /// </summary>
    public partial class RoiSelectionWindow : Window
    {
        private enum InteractionMode
        {
            None,       // Nessuna interazione attiva
            Drawing,    // Disegnando nuova area
            Moving,     // Spostando area esistente
            Resizing    // Ridimensionando area esistente
        }

        private enum ResizeHandle
        {
            None,
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight,
            Top,
            Bottom,
            Left,
            Right
        }

        private const double ResizeThreshold = 10.0; // Soglia in pixel per determinare se si è vicini a un bordo

        private Point _startPoint;
        private InteractionMode _interactionMode = InteractionMode.None;
        private ResizeHandle _resizeHandle = ResizeHandle.None;
        private Rect _editRoiStartRect; // Area originale quando inizia l'editing
        private readonly List<System.Windows.Shapes.Rectangle> _existingRoiRectangles = new List<System.Windows.Shapes.Rectangle>();
        private readonly IReadOnlyList<Rect>? _existingRois;
        private readonly bool _isInventory;
        private readonly Rect? _roiToEdit;
        private readonly bool _allowResize;
        private readonly bool _applyAreaConstraints; // Vincoli area 27-45% (solo per inventario)
        private readonly Rect? _voiceRoi;
        private readonly IScreenBoundsProvider _screenBoundsProvider;
        private System.Drawing.Rectangle _screenBoundsPx;

        /// <summary>
        /// Evento scatenato quando l'utente ha selezionato una ROI.
        /// La ROI è espressa in pixel fisici dello schermo.
        /// </summary>
        public event EventHandler<Rect>? RoiSelected;

        /// <summary>
        /// Evento scatenato quando l'utente ha cancellato la selezione.
        /// </summary>
        public event EventHandler? SelectionCancelled;

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(System.Drawing.Point pt, uint dwFlags);

        [DllImport("Shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// Costruttore della finestra di selezione ROI.
        /// </summary>
        /// <param name="isInventory">Se true, la selezione è disegnata in rosso (inventario)</param>
        /// <param name="roiToEdit">Se specificato, la finestra si apre in modalità modifica della ROI esistente</param>
        public RoiSelectionWindow(IScreenBoundsProvider screenBoundsProvider, IReadOnlyList<Rect>? existingRois = null, bool isInventory = false, Rect? roiToEdit = null, Rect? voiceRoi = null, bool allowResize = true, bool applyAreaConstraints = false)
        {
            _screenBoundsProvider = screenBoundsProvider ?? throw new ArgumentNullException(nameof(screenBoundsProvider));
            _existingRois = existingRois;
            _isInventory = isInventory;
            _roiToEdit = roiToEdit;
            _voiceRoi = voiceRoi;
            _allowResize = allowResize;
            _applyAreaConstraints = applyAreaConstraints;
            InitializeComponent();

            this.Loaded += RoiSelectionWindow_Loaded;

            // Nasconde il cursore standard: la croce custom è l'unico cursore visibile.
            Cursor = Cursors.None;
            // Forza il cursore su tutta la finestra.
            ForceCursor = true;

            // Aggiorna la croce con il movimento del mouse
            MouseMove += UpdateCursorOverlay;
        }

        private void UpdateCursorOverlay(object sender, MouseEventArgs e)
        {
            // Durante il trascinamento la croce è nascosta.
            if (_interactionMode != InteractionMode.None)
            {
                CursorLineH.Visibility = Visibility.Hidden;
                CursorLineV.Visibility = Visibility.Hidden;
                CursorCenter.Visibility = Visibility.Hidden;
                return;
            }

            // Croce di 40px (20px per lato)
            Point p = e.GetPosition(this);
            CursorLineH.Visibility = Visibility.Visible;
            CursorLineV.Visibility = Visibility.Visible;
            CursorCenter.Visibility = Visibility.Visible;
            CursorLineH.X1 = p.X - 20;
            CursorLineH.Y1 = p.Y;
            CursorLineH.X2 = p.X + 20;
            CursorLineH.Y2 = p.Y;
            CursorLineV.X1 = p.X;
            CursorLineV.Y1 = p.Y - 20;
            CursorLineV.X2 = p.X;
            CursorLineV.Y2 = p.Y + 20;
            // Centro della croce
            Canvas.SetLeft(CursorCenter, p.X - 3);
            Canvas.SetTop(CursorCenter, p.Y - 3);
        }

        /// <summary>
        /// Inizializza la finestra al caricamento.
        /// </summary>
        private void RoiSelectionWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _screenBoundsPx = _screenBoundsProvider.GetBounds();

            // Zero or negative bounds would give a zero-sized window and divisions by zero in the
            // percentage labels, so loading fails instead.
            if (_screenBoundsPx.Width <= 0 || _screenBoundsPx.Height <= 0)
                throw new InvalidOperationException("Bounds monitor pulsantiera non validi.");

            // The state must be Normal before Left/Top/Width/Height are set, otherwise a maximized
            // state would ignore the explicit bounds.
            WindowState = WindowState.Normal;
            ApplyWindowBoundsFromScreenPx(_screenBoundsPx);

            // Modifica colori selezione in base al contesto
            if (_isInventory)
            {
                // Colori rossi per inventario
                SelectionRect.Stroke = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0)); // Rosso puro
                SelectionRect.Fill = new SolidColorBrush(Color.FromArgb(100, 255, 0, 0)); // Rosso trasparente
            }
            else
            {
                // Colori normali per gestione custom
                SelectionRect.Stroke = new SolidColorBrush(Color.FromArgb(255, 63, 159, 255));
                SelectionRect.Fill = new SolidColorBrush(Color.FromArgb(100, 63, 159, 255));
            }

            // Nasconde il cursore standard su tutta la finestra e sul Canvas
            Cursor = Cursors.None;
            ForceCursor = true;
            if (Content is Canvas mainCanvas)
            {
                mainCanvas.Cursor = Cursors.None;
                // The canvas and the dark overlay are sized to the window so that mouse events are
                // received over the whole monitor, not only where shapes exist.
                mainCanvas.Width = Width;
                mainCanvas.Height = Height;
            }

            // Nasconde il cursore standard anche sull'overlay principale
            OverlayRect.Cursor = Cursors.None;
            OverlayRect.Width = Width;
            OverlayRect.Height = Height;

            // Disegna i rettangoli esistenti come aree di riferimento
            if (Content is Canvas canvas && _existingRois != null && _existingRois.Count > 0)
            {
                DrawExistingRois(canvas);
            }

            // Se siamo in modalità modifica, mostra la ROI esistente
            if (_roiToEdit.HasValue)
            {
                // Stored ROIs are in physical screen pixels and must be converted to canvas DIPs
                // relative to this monitor before they are placed.
                Rect canvasRect = ScreenRectPxToCanvasDip(_roiToEdit.Value);

                Canvas.SetLeft(SelectionRect, canvasRect.Left);
                Canvas.SetTop(SelectionRect, canvasRect.Top);
                SelectionRect.Width = canvasRect.Width;
                SelectionRect.Height = canvasRect.Height;
                SelectionRect.Visibility = Visibility.Visible;

                // A solid stroke distinguishes the ROI being edited from the dashed new-drawing
                // stroke.
                SelectionRect.StrokeDashArray = null; // Linea continua in modifica
                UpdateDimensionLabels(canvasRect);

                // Aggiorna le istruzioni per la modalità modifica
                UpdateInstructionsForEditMode();
                InstructionsBorder.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Aggiorna il testo delle istruzioni per la modalità modifica.
        /// </summary>
        private void UpdateInstructionsForEditMode()
        {
            if (_roiToEdit.HasValue && InstructionsTitle != null)
            {
                InstructionsTitle.Text = "Modifica area ROI";
                InstructionsText1.Text = "Trascina per spostare - Trascina bordi/angoli per ridimensionare";
                InstructionsText2.Text = "Premi INVIO o ESC per confermare e uscire";
            }
        }

        /// <summary>
        /// Disegna rettangoli di riferimento per le aree ROI esistenti.
        /// </summary>
        private void DrawExistingRois(System.Windows.Controls.Canvas canvas)
        {
            if (_existingRois == null)
                return;

            for (int i = 0; i < _existingRois.Count; i++)
            {
                Rect existingRoi = _existingRois[i];
                Rect roiRect = ScreenRectPxToCanvasDip(existingRoi);

                // Colori diversi per ROI voice vs Gestione Custom
                Color borderColor, fillColor;

                // The voice ROI is matched by geometry within 0.1 px on each value, since it is
                // passed as a separate value rather than as an index into the list.
                if (_voiceRoi.HasValue &&
                    Math.Abs(existingRoi.Left - _voiceRoi.Value.Left) < 0.1 &&
                    Math.Abs(existingRoi.Top - _voiceRoi.Value.Top) < 0.1 &&
                    Math.Abs(existingRoi.Width - _voiceRoi.Value.Width) < 0.1 &&
                    Math.Abs(existingRoi.Height - _voiceRoi.Value.Height) < 0.1)
                {
                    // ROI voice conferma — Colori rossi per distinguere dal custom arancione
                    borderColor = Color.FromArgb(255, 255, 0, 0); // Rosso per bordo
                    fillColor = Color.FromArgb(30, 255, 0, 0);    // Rosso trasparente per riempimento
                }
                else
                {
                    // Gestione Custom - Colori arancioni
                    borderColor = Color.FromArgb(255, 255, 165, 0); // Arancione per bordo
                    fillColor = Color.FromArgb(30, 255, 200, 0);    // Arancione trasparente per riempimento
                }

                System.Windows.Shapes.Rectangle existingRect = new System.Windows.Shapes.Rectangle
                {
                    Stroke = new SolidColorBrush(borderColor),
                    StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection() { 3, 3 }, // Linea tratteggiata
                    Fill = new SolidColorBrush(fillColor),
                    Width = roiRect.Width,
                    Height = roiRect.Height,
                    IsHitTestVisible = false
                };

                Canvas.SetLeft(existingRect, roiRect.Left);
                Canvas.SetTop(existingRect, roiRect.Top);

                canvas.Children.Add(existingRect);
                _existingRoiRectangles.Add(existingRect);
            }
        }

        /// <summary>
        /// Inizia la selezione con il mouse.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Capture keeps move and release events coming even if the pointer leaves the canvas
            // during a drag.
            CaptureMouse();
            _startPoint = e.GetPosition(this);

            // Determina quale modalità attivare
            Rect? currentSelection = GetCurrentSelectionRect();

            // In edit mode a press never starts a new drawing: it resizes from a handle, moves
            // from inside, or is ignored outside.
            if (_roiToEdit.HasValue && currentSelection.HasValue)
            {
                Rect selectionRect = currentSelection.Value;

                ResizeHandle handle = GetResizeHandle(_startPoint, selectionRect);

                // With resize disabled a press on a handle falls through to Moving when the point
                // is inside the rectangle.
                if (handle != ResizeHandle.None && _allowResize)
                {
                    _interactionMode = InteractionMode.Resizing;
                    _resizeHandle = handle;
                    _editRoiStartRect = selectionRect;
                }
                else if (selectionRect.Contains(_startPoint))
                {
                    _interactionMode = InteractionMode.Moving;
                    _editRoiStartRect = selectionRect;
                }
                else
                {
                    ReleaseMouseCapture();
                    return; // Click fuori dalla ROI in edit: ignora
                }
            }
            else
            {
                _interactionMode = InteractionMode.Drawing;
                SelectionRect.Visibility = Visibility.Visible;
                InstructionsBorder.Visibility = Visibility.Hidden;
            }

            // The capture may have been released by the ignored-click branch or lost, so it is
            // taken again before the drag begins.
            if (IsMouseCaptured == false) { CaptureMouse(); }
        }

        /// <summary>
        /// Ottiene il rettangolo di selezione corrente se esiste.
        /// </summary>
        private Rect? GetCurrentSelectionRect()
        {
            // A hidden selection means nothing has been drawn, and the callers treat that as no
            // selection.
            if (SelectionRect.Visibility != Visibility.Visible)
                return null;

            double left = Canvas.GetLeft(SelectionRect);
            double top = Canvas.GetTop(SelectionRect);
            double width = SelectionRect.Width;
            double height = SelectionRect.Height;

            return new Rect(left, top, width, height);
        }

        /// <summary>
        /// Determina quale handle di ridimensionamento è vicino al punto.
        /// </summary>
        private ResizeHandle GetResizeHandle(Point point, Rect rect)
        {
            double left = rect.Left;
            double top = rect.Top;
            double right = rect.Right;
            double bottom = rect.Bottom;

            bool nearLeft = Math.Abs(point.X - left) < ResizeThreshold;
            bool nearRight = Math.Abs(point.X - right) < ResizeThreshold;
            bool nearTop = Math.Abs(point.Y - top) < ResizeThreshold;
            bool nearBottom = Math.Abs(point.Y - bottom) < ResizeThreshold;

            // Prima controlla gli angoli (priorità più alta)
            if (nearLeft && nearTop) return ResizeHandle.TopLeft;
            if (nearRight && nearTop) return ResizeHandle.TopRight;
            if (nearLeft && nearBottom) return ResizeHandle.BottomLeft;
            if (nearRight && nearBottom) return ResizeHandle.BottomRight;

            // Poi i bordi
            if (nearTop && point.X >= left && point.X <= right) return ResizeHandle.Top;
            if (nearBottom && point.X >= left && point.X <= right) return ResizeHandle.Bottom;
            if (nearLeft && point.Y >= top && point.Y <= bottom) return ResizeHandle.Left;
            if (nearRight && point.Y >= top && point.Y <= bottom) return ResizeHandle.Right;

            return ResizeHandle.None;
        }

        /// <summary>
        /// Aggiorna il rettangolo di selezione mentre l'utente trascina.
        /// </summary>
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            // This handler is attached both in XAML and in the constructor, so the cursor overlay
            // is updated on every move regardless of which element raised the event.
            UpdateCursorOverlay(sender, e);

            Point currentPoint = e.GetPosition(this);

            // Se in modalità modifica e non stiamo già facendo un'operazione, aggiorna il cursore
            if (_roiToEdit.HasValue && _interactionMode == InteractionMode.None)
            {
                Rect? currentSelection = GetCurrentSelectionRect();
                if (currentSelection.HasValue)
                {
                    ResizeHandle handle = GetResizeHandle(currentPoint, currentSelection.Value);
                    UpdateCursorForResizeHandle(handle);
                }
            }

            // Se non stiamo facendo nessuna operazione, esci
            if (_interactionMode == InteractionMode.None)
                return;

            // Gestisce l'operazione in base alla modalità
            Rect newRect;

            switch (_interactionMode)
            {
                case InteractionMode.Drawing:
                    // Disegno nuova selezione
                    double rectX = Math.Min(_startPoint.X, currentPoint.X);
                    double rectY = Math.Min(_startPoint.Y, currentPoint.Y);
                    double rectWidth = Math.Abs(currentPoint.X - _startPoint.X);
                    double rectHeight = Math.Abs(currentPoint.Y - _startPoint.Y);

                    // Nessuna dimensione minima forzata: il rilascio scarta un'area sotto soglia
                    newRect = new Rect(rectX, rectY, rectWidth, rectHeight);
                    break;

                case InteractionMode.Moving:
                    // Sposta l'area esistente
                    double moveDeltaX = currentPoint.X - _startPoint.X;
                    double moveDeltaY = currentPoint.Y - _startPoint.Y;

                    newRect = new Rect(
                        _editRoiStartRect.Left + moveDeltaX,
                        _editRoiStartRect.Top + moveDeltaY,
                        _editRoiStartRect.Width,
                        _editRoiStartRect.Height
                    );
                    break;

                case InteractionMode.Resizing:
                    // Ridimensiona l'area esistente
                    newRect = ResizeRect(_editRoiStartRect, _resizeHandle, currentPoint);
                    break;

                default:
                    return;
            }

            // Valida dimensioni minime (il disegno mostra anche un'area sotto soglia, che il rilascio scarta)
            if (_interactionMode != InteractionMode.Drawing && (newRect.Width < ResizeThreshold || newRect.Height < ResizeThreshold))
                return;

            // Applica vincoli area 27-45% se richiesto (solo per inventario)
            if (_applyAreaConstraints && _interactionMode == InteractionMode.Resizing)
            {
                newRect = ApplyAreaAndAspectConstraints(newRect, _resizeHandle);
            }

            // Aggiorna il rettangolo principale
            Canvas.SetLeft(SelectionRect, newRect.Left);
            Canvas.SetTop(SelectionRect, newRect.Top);
            SelectionRect.Width = newRect.Width;
            SelectionRect.Height = newRect.Height;

            UpdateDimensionLabels(newRect);
        }

        /// <summary>
        /// Applica i vincoli: area tra 27% e 45% dell'intero schermo, scalando in modo proporzionale.
        /// </summary>
        private Rect ApplyAreaAndAspectConstraints(Rect rect, ResizeHandle handle)
        {
            // Width and Height are the window size in DIPs, so the limits are percentages of the
            // monitor area.
            double screenWidth = this.Width;
            double screenHeight = this.Height;

            if (screenWidth <= 0 || screenHeight <= 0)
                return rect;

            double left = rect.Left;
            double top = rect.Top;
            // Width and height are floored at 1 so the area ratio below never divides by zero.
            double width = Math.Max(1.0, rect.Width);
            double height = Math.Max(1.0, rect.Height);

            // Helper per mantenere la ROI dentro i bordi dello schermo
            void ClampToWindow()
            {
                if (width > screenWidth) width = screenWidth;
                if (height > screenHeight) height = screenHeight;
                if (left < 0) left = 0;
                if (top < 0) top = 0;
                if (left + width > screenWidth) left = Math.Max(0, screenWidth - width);
                if (top + height > screenHeight) top = Math.Max(0, screenHeight - height);
            }

            double screenArea = screenWidth * screenHeight;

            double minArea = screenArea * 0.27;
            double maxArea = screenArea * 0.45;

            bool isAdjustingWidth = handle == ResizeHandle.Left || handle == ResizeHandle.Right;
            bool isAdjustingHeight = handle == ResizeHandle.Top || handle == ResizeHandle.Bottom;
            double currentArea = width * height;

            // Determina se la ROI è troppo grande o troppo piccola
            double? clampedArea = null;
            // clampedArea stays null when the area is already within 27-45%, and then only
            // anchoring and clamping change the rectangle.
            if (currentArea < minArea)
                clampedArea = minArea;
            else if (currentArea > maxArea)
                clampedArea = maxArea;

            // Caso semplice: adjust width-only
            if (isAdjustingWidth && !isAdjustingHeight)
            {
                double newWidth = width;
                if (newWidth <= 0) return rect;

                double idealHeight = height;

                // Regola area se richiesto
                if (clampedArea.HasValue)
                {
                    // Both sides are scaled by the square root so the area hits the target while
                    // the aspect ratio is kept, e.g. 30% to 45% gives scale sqrt(1.5) ≈ 1.225 on
                    // each side.
                    double scale = Math.Sqrt(clampedArea.Value / currentArea);
                    idealHeight = height * scale;
                    newWidth = width * scale;
                }

                // Ancora il bordo opposto a quello trascinato
                if (handle == ResizeHandle.Right)
                    left = rect.Left;
                else
                    left = rect.Right - newWidth;

                width = newWidth;
                height = Math.Max(ResizeThreshold, idealHeight);
                // Clamping to the window can shrink a side and push the area back out of range, so
                // the area is checked and rescaled once more.
                ClampToWindow();

                // Ricalcola area dopo il clamp
                double newArea = width * height;

                // Se area ancora fuori range, prova a fixare
                if (clampedArea.HasValue && (newArea < minArea || newArea > maxArea))
                {
                    double scale = Math.Sqrt(clampedArea.Value / newArea);
                    idealHeight = height * scale;
                    newWidth = width * scale;

                    if (handle == ResizeHandle.Right)
                        left = rect.Left;
                    else
                        left = rect.Right - newWidth;

                    width = newWidth;
                    height = Math.Max(ResizeThreshold, idealHeight);
                    ClampToWindow();
                }

                return new Rect(left, top, width, height);
            }

            // Caso semplice: adjust height-only
            if (isAdjustingHeight && !isAdjustingWidth)
            {
                double newHeight = height;
                if (newHeight <= 0) return rect;

                double idealWidth = width;

                // Regola area se richiesto
                if (clampedArea.HasValue)
                {
                    double scale = Math.Sqrt(clampedArea.Value / currentArea);
                    idealWidth = width * scale;
                    newHeight = height * scale;
                }

                // Ancora il bordo opposto a quello trascinato
                if (handle == ResizeHandle.Bottom)
                    top = rect.Top;
                else
                    top = rect.Bottom - newHeight;

                height = newHeight;
                width = Math.Max(ResizeThreshold, idealWidth);
                ClampToWindow();

                // Ricalcola area dopo il clamp
                double newArea = width * height;

                // Se area ancora fuori range, prova a fixare
                if (clampedArea.HasValue && (newArea < minArea || newArea > maxArea))
                {
                    double scale = Math.Sqrt(clampedArea.Value / newArea);
                    idealWidth = width * scale;
                    newHeight = height * scale;

                    if (handle == ResizeHandle.Bottom)
                        top = rect.Top;
                    else
                        top = rect.Bottom - newHeight;

                    height = newHeight;
                    width = Math.Max(ResizeThreshold, idealWidth);
                    ClampToWindow();
                }

                return new Rect(left, top, width, height);
            }

            // Caso angolo: l'angolo opposto resta fermo
            double right = rect.Right;
            double bottom = rect.Bottom;

            // Prima calcola left/top per il handle corrente
            switch (handle)
            {
                case ResizeHandle.TopLeft:
                    left = right - width;
                    top = bottom - height;
                    break;
                case ResizeHandle.TopRight:
                    left = rect.Left;
                    top = bottom - height;
                    break;
                case ResizeHandle.BottomLeft:
                    left = right - width;
                    top = rect.Top;
                    break;
                case ResizeHandle.BottomRight:
                    left = rect.Left;
                    top = rect.Top;
                    break;
            }

            currentArea = width * height;

            // Se area fuori range, scala uniformemente mantenendo le proporzioni
            if (clampedArea.HasValue && currentArea > 0)
            {
                double scale = Math.Sqrt(clampedArea.Value / currentArea);
                width *= scale;
                height *= scale;

                // Ricalcola left/top con nuova dimensione
                switch (handle)
                {
                    case ResizeHandle.TopLeft:
                        left = right - width;
                        top = bottom - height;
                        break;
                    case ResizeHandle.TopRight:
                        left = rect.Left;
                        top = bottom - height;
                        break;
                    case ResizeHandle.BottomLeft:
                        left = right - width;
                        top = rect.Top;
                        break;
                    case ResizeHandle.BottomRight:
                        left = rect.Left;
                        top = rect.Top;
                        break;
                }
            }

            ClampToWindow();

            // Verifica se area corretta dopo il clamp
            double finalArea = width * height;

            if (clampedArea.HasValue && (finalArea < minArea || finalArea > maxArea))
            {
                // Ricalcola per rispettare area
                double scale = Math.Sqrt(clampedArea.Value / finalArea);
                width *= scale;
                height *= scale;

                // Ricalcola left/top per fix area
                switch (handle)
                {
                    case ResizeHandle.TopLeft:
                        left = right - width;
                        top = bottom - height;
                        break;
                    case ResizeHandle.TopRight:
                        left = rect.Left;
                        top = bottom - height;
                        break;
                    case ResizeHandle.BottomLeft:
                        left = right - width;
                        top = rect.Top;
                        break;
                    case ResizeHandle.BottomRight:
                        left = rect.Left;
                        top = rect.Top;
                        break;
                }

                ClampToWindow();
            }

            return new Rect(left, top, width, height);
        }

        private void UpdateDimensionLabels(Rect rect)
        {
            if (SelectionRect.Visibility != Visibility.Visible || rect.Width < 1 || rect.Height < 1)
            {
                PercentLabel.Visibility = Visibility.Hidden;
                WidthPercentLabel.Visibility = Visibility.Hidden;
                return;
            }

            double screenArea = this.Width * this.Height;
            // The area percentage is relative to the window, e.g. 960x540 on a 1920x1080 window
            // shows 25%.
            double areaPerc = screenArea > 0 ? (rect.Width * rect.Height / screenArea) * 100.0 : 0;

            PercentLabel.Text = $"{areaPerc:F0}%";

            double widthPerc = this.Width > 0 ? (rect.Width / this.Width) * 100.0 : 0;
            // The sizes shown are canvas DIPs, not the physical pixels reported on confirmation.
            WidthPercentLabel.Text = $"W: {rect.Width:F0}px  H: {rect.Height:F0}px  Larghezza: {widthPerc:F1}%";

            // Colori fissi: testo bianco, sfondo scuro neutro (stile overlay/HUD moderno)
            PercentLabel.Foreground = new SolidColorBrush(Colors.White);

            // Sfondo dark derivato dal colore del rettangolo di selezione:
            // blu → sfondo freddo, rosso → sfondo rossastro
            var strokeBrush = SelectionRect.Stroke as SolidColorBrush;
            if (strokeBrush != null)
            {
                var c = strokeBrush.Color;
                // The label background is 12% of each stroke channel plus 8, so red (255,0,0)
                // gives (38,8,8) and blue (63,159,255) gives (15,27,38).
                byte bgR = (byte)Math.Min(255, (int)(c.R * 0.12) + 8);
                byte bgG = (byte)Math.Min(255, (int)(c.G * 0.12) + 8);
                byte bgB = (byte)Math.Min(255, (int)(c.B * 0.12) + 8);
                PercentLabel.Background = new SolidColorBrush(Color.FromArgb(235, bgR, bgG, bgB));
            }
            else
            {
                PercentLabel.Background = new SolidColorBrush(Color.FromArgb(235, 20, 20, 28));
            }

            PercentLabel.Visibility = Visibility.Visible;
            WidthPercentLabel.Visibility = Visibility.Visible;

            PercentLabel.Width = rect.Width;
            WidthPercentLabel.Width = rect.Width;

            Canvas.SetLeft(PercentLabel, rect.Left);
            Canvas.SetLeft(WidthPercentLabel, rect.Left);

            // The large label is centred vertically by subtracting half its font size, an estimate
            // of its text height.
            double percentY = rect.Top + (rect.Height / 2) - (PercentLabel.FontSize / 2);
            Canvas.SetTop(PercentLabel, percentY);

            // The small label sits 6 DIPs below the bottom edge, so it can fall outside the window
            // for selections at the bottom.
            Canvas.SetTop(WidthPercentLabel, rect.Bottom + 6);

            WidthPercentLabel.Foreground = PercentLabel.Foreground;
            WidthPercentLabel.Background = PercentLabel.Background;
        }

        /// <summary>
        /// Calcola la nuova dimensione del rettangolo mentre l'utente lo ridimensiona.
        /// </summary>
        private Rect ResizeRect(Rect startRect, ResizeHandle handle, Point currentPoint)
        {
            double left = startRect.Left;
            double top = startRect.Top;
            double right = startRect.Right;
            double bottom = startRect.Bottom;

            double width = startRect.Width;
            double height = startRect.Height;

            switch (handle)
            {
                case ResizeHandle.TopLeft:
                    left = currentPoint.X;
                    top = currentPoint.Y;
                    width = right - left;
                    height = bottom - top;
                    break;

                case ResizeHandle.TopRight:
                    top = currentPoint.Y;
                    width = currentPoint.X - left;
                    height = bottom - top;
                    break;

                case ResizeHandle.BottomLeft:
                    left = currentPoint.X;
                    width = right - left;
                    height = currentPoint.Y - top;
                    break;

                case ResizeHandle.BottomRight:
                    width = currentPoint.X - left;
                    height = currentPoint.Y - top;
                    break;

                case ResizeHandle.Top:
                    top = currentPoint.Y;
                    height = bottom - top;
                    break;

                case ResizeHandle.Bottom:
                    height = currentPoint.Y - top;
                    break;

                case ResizeHandle.Left:
                    left = currentPoint.X;
                    width = right - left;
                    break;

                case ResizeHandle.Right:
                    width = currentPoint.X - left;
                    break;
            }

            // Normalizza dimensioni negative (bordo trascinato oltre quello opposto)
            if (width < 0)
            {
                left += width;
                width = -width;
            }
            if (height < 0)
            {
                top += height;
                height = -height;
            }

            return new Rect(left, top, width, height);
        }

        /// <summary>
        /// Aggiorna il cursore in base all'handle sotto il mouse.
        /// </summary>
        private void UpdateCursorForResizeHandle(ResizeHandle handle)
        {
            // Il cursore resta nascosto: è visibile solo la croce custom.
        }

        /// <summary>
        /// Completa la selezione con il mouse.
        /// </summary>
        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A release with no active interaction, such as after an ignored click outside the
            // edited ROI, changes nothing.
            if (_interactionMode == InteractionMode.None) return;

            ReleaseMouseCapture();

            Rect? currentSelection = GetCurrentSelectionRect();
            if (!currentSelection.HasValue || currentSelection.Value.Width < ResizeThreshold || currentSelection.Value.Height < ResizeThreshold)
            {
                // Ridisegno non valido: preserva la selezione corrente invece di cancellarla
                if (_roiToEdit.HasValue)
                {
                    _interactionMode = InteractionMode.None;
                    if (currentSelection.HasValue)
                        UpdateDimensionLabels(currentSelection.Value);
                    return;
                }
                SelectionRect.Visibility = Visibility.Hidden;
                InstructionsBorder.Visibility = Visibility.Visible;
                _interactionMode = InteractionMode.None;
                return;
            }

            // In edit mode the window stays open after each drag; only Enter or Escape confirms
            // and closes.
            if (_roiToEdit.HasValue)
            {
                // Aggiorna le etichette e rimane aperto per nuove modifiche
                _interactionMode = InteractionMode.None;
                UpdateDimensionLabels(currentSelection.Value);
                UpdateInstructionsForEditMode();
                return;
            }

            // Outside edit mode releasing the mouse confirms immediately and closes the window.
            ConfirmSelection(currentSelection.Value);
        }

        /// <summary>
        /// Conferma la selezione e notifica il chiamante.
        /// </summary>
        private void ConfirmSelection(Rect canvasRect)
        {
            // The event is raised before Close, so handlers receive the pixel rectangle while the
            // window is still open.
            Rect screenRectPx = CanvasDipToScreenRectPx(canvasRect);
            RoiSelected?.Invoke(this, screenRectPx);
            Close();
        }

        private void ApplyWindowBoundsFromScreenPx(System.Drawing.Rectangle boundsPx)
        {
            double dpiX = 1.0;
            double dpiY = 1.0;

            // Flag 2 asks for the nearest monitor, so a centre point just outside every monitor
            // still yields a handle; the centre is used so the DPI comes from the monitor these
            // bounds describe.
            IntPtr monitor = MonitorFromPoint(
                new System.Drawing.Point(boundsPx.Left + boundsPx.Width / 2, boundsPx.Top + boundsPx.Height / 2),
                2);

            // Type 0 requests the effective DPI; on failure the scale stays 1.0 and pixels are
            // used as DIPs unchanged.
            if (monitor != IntPtr.Zero && GetDpiForMonitor(monitor, 0, out uint monitorDpiX, out uint monitorDpiY) == 0)
            {
                if (monitorDpiX > 0) dpiX = monitorDpiX / 96.0;
                if (monitorDpiY > 0) dpiY = monitorDpiY / 96.0;
            }

            // Pixel bounds are divided by the scale to get WPF DIPs, e.g. 3840x2160 at 192 DPI
            // (scale 2.0) gives a 1920x1080 window.
            Left = boundsPx.Left / dpiX;
            Top = boundsPx.Top / dpiY;
            Width = boundsPx.Width / dpiX;
            Height = boundsPx.Height / dpiY;
        }

        private Rect ScreenRectPxToCanvasDip(Rect roiScreenPx)
        {
            var (x, y, width, height) = DipConverter.ScreenPxToMonitorRelativeDip(
                roiScreenPx.Left, roiScreenPx.Top, roiScreenPx.Width, roiScreenPx.Height,
                _screenBoundsPx.Left, _screenBoundsPx.Top, GetDpiScaleForPoint);
            return new Rect(x, y, width, height);
        }

        private Rect CanvasDipToScreenRectPx(Rect canvasDip)
        {
            // The centre is built from canvas DIPs added to pixel bounds, only to pick which
            // monitor's DPI scales the whole rectangle; a rectangle spanning two monitors is
            // scaled by the one under its centre.
            int centerX = (int)(_screenBoundsPx.Left + canvasDip.Left + canvasDip.Width / 2);
            int centerY = (int)(_screenBoundsPx.Top + canvasDip.Top + canvasDip.Height / 2);
            double scale = GetDpiScaleForPoint(centerX, centerY);
            // Canvas DIPs are multiplied by the DPI scale and offset by the monitor origin, e.g.
            // at 144 DPI (scale 1.5) a canvas rect at 100,50 sized 200x80 on a monitor at 1920,0
            // becomes 2070,75 sized 300x120 pixels.
            return new Rect(
                _screenBoundsPx.Left + canvasDip.Left * scale,
                _screenBoundsPx.Top + canvasDip.Top * scale,
                canvasDip.Width * scale,
                canvasDip.Height * scale);
        }

        /// <summary>
        /// Only the vertical DPI is used, as one uniform scale for both axes; any failure,
        /// including a missing Shcore.dll, falls back to 1.0.
        /// </summary>
        private static double GetDpiScaleForPoint(int xPx, int yPx)
        {
            try
            {
                IntPtr monitor = MonitorFromPoint(new System.Drawing.Point(xPx, yPx), 2);
                if (monitor != IntPtr.Zero && GetDpiForMonitor(monitor, 0, out uint _, out uint dpiY) == 0 && dpiY > 0)
                {
                    return dpiY / 96.0;
                }
            }
            catch
            {
                // Fallback sicuro a DPI normale.
            }

            return 1.0;
        }

        /// <summary>
        /// Gestisce input da tastiera (INVIO o ESC) per confermare la selezione.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape confirms like Enter; with no valid selection Enter does nothing and Escape
            // cancels the selection and closes the window.
            if (e.Key == Key.Escape || e.Key == Key.Enter)
            {
                Rect? currentSelection = GetCurrentSelectionRect();
                if (currentSelection.HasValue && currentSelection.Value.Width >= ResizeThreshold && currentSelection.Value.Height >= ResizeThreshold)
                {
                    ConfirmSelection(currentSelection.Value);
                }
                else if (e.Key == Key.Escape)
                {
                    SelectionCancelled?.Invoke(this, EventArgs.Empty);
                    Close();
                }
            }
        }
    }
}
