/*
 * Runs drawing tools on a SciChart surface. Choosing a tool swaps the surface's chart modifier for
 * a new group. That group puts an AnnotationCreationModifier first and keeps the other earlier
 * modifiers, so the next mouse gesture creates one annotation of the chosen type.
 * AnnotationCreated handlers style the new annotation, add extras such as a price label or a
 * Fibonacci level set, and then reset CurrentTool to None, which restores the saved modifier group
 * and the arrow cursor. Boxes and text also get right-click menus for changing their look. The
 * delete methods treat every Fibonacci set, linked by a shared Tag string, as one unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals;
using SciChart.Charting.Numerics.CoordinateCalculators;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrivaNex.Charts
{
    /// <summary>
    /// Holds one tool at a time for one chart surface. The only way to move between tools is the
    /// CurrentTool setter, which tears down the old tool before building the new one.
    /// </summary>
    public class DrawingToolsManager
    {
        private readonly SciChartSurface _sciChart;
        /// <summary>
        /// Starts as None, so no creation modifier is installed until a caller picks a tool.
        /// </summary>
        private DrawingToolType _currentTool = DrawingToolType.None;
        /// <summary>
        /// Points at the creation modifier of the active tool. Each Activate method overwrites it,
        /// and deactivation sets it to null.
        /// </summary>
        private AnnotationCreationModifier? _annotationCreationModifier;
        /// <summary>
        /// Holds the surface's modifier group as it stood before a tool was activated, so that
        /// deactivation can put it back. It stays null when the surface's ChartModifier was not a
        /// ModifierGroup.
        /// </summary>
        private ModifierGroup? _originalModifiers;

        // Styling properties
        public System.Windows.Media.Color StrokeColor { get; set; } = System.Windows.Media.Colors.Red;
        /// <summary>
        /// Used as the line stroke width and as the uniform border width of boxes.
        /// </summary>
        public double StrokeThickness { get; set; } = 2.0;
        /// <summary>
        /// Default box fill. Its alpha of 50 out of 255 makes the tint faint, about 19 percent
        /// opacity when shown by the Fill Opacity dialog.
        /// </summary>
        public System.Windows.Media.Color FillColor { get; set; } = System.Windows.Media.Color.FromArgb(50, 255, 0, 0);
        /// <summary>
        /// Font size given to new text annotations. With the default of 14, the "14" entry in the
        /// text context menu starts checked.
        /// </summary>
        public double FontSize { get; set; } = 14.0;
        /// <summary>
        /// Turned into a WPF FontFamily each time a text annotation is styled. These styling
        /// properties are read only at styling time, so changing them affects later drawings only.
        /// </summary>
        public String FontFamily { get; set; } = "Arial";

        /// <summary>
        /// The surface is required because every method reads or replaces its ChartModifier, Cursor
        /// or Annotations.
        /// </summary>
        public DrawingToolsManager(SciChartSurface sciChart)
        {
            // Rejects null straight away so later calls cannot fail deep inside a tool switch.
            _sciChart = sciChart ?? throw new ArgumentNullException(nameof(sciChart));
        }

        /// <summary>
        /// Switching tools goes through this setter. The AnnotationCreated handlers also set it
        /// back to None, which makes every tool single-use: one drawing, then the chart returns to
        /// normal interaction.
        /// </summary>
        public DrawingToolType CurrentTool
        {
            get => _currentTool;
            set
            {
                // Assigning the current value again does nothing, so the modifier group is not
                // rebuilt and the saved original modifiers are not overwritten.
                if (_currentTool != value)
                {
                    // Deactivation must come first so that the saved original modifiers are back
                    // on the surface before ActivateTool reads them again.
                    DeactivateCurrentTool();
                    _currentTool = value;
                    // Runs after the field is updated, so CurrentTool already reports the new tool
                    // while the new modifier is being built.
                    ActivateTool(value);
                }
            }
        }

        /// <summary>
        /// Saves the current modifier group, switches to a pen cursor and dispatches to a builder
        /// that installs a creation modifier for the tool.
        /// </summary>
        private void ActivateTool(DrawingToolType toolType)
        {
            // None means plain chart interaction, so nothing is saved and no modifier is
            // installed. The deactivation that ran before this has already restored the chart.
            if (toolType == DrawingToolType.None)
            {
                return;
            }

            // Save original modifiers
            _originalModifiers = _sciChart.ChartModifier as ModifierGroup;

            // Change cursor
            _sciChart.Cursor = Cursors.Pen;

            // Create annotation creation modifier
            switch (toolType)
            {
                // Trend lines use the generic builder with LineAnnotation as the created type.
                case DrawingToolType.TrendLine:
                    ActivateLineDrawing<LineAnnotation>();
                    break;
                case DrawingToolType.HorizontalLine:
                    // Horizontal lines take their own path because they also get a live price
                    // label.
                    ActivateHorizontalLine();
                    break;
                case DrawingToolType.VerticalLine:
                    ActivateVerticalLine();
                    break;
                case DrawingToolType.Rectangle:
                    // Rectangle and ellipse both create a BoxAnnotation, so they get the same
                    // styling and context menu.
                    ActivateRectangleDrawing();
                    break;
                case DrawingToolType.Ellipse:
                    ActivateEllipseDrawing();
                    break;
                case DrawingToolType.Text:
                    // Text and TextBox both create a TextAnnotation. TextBox adds a boxed look on
                    // top of the default text styling.
                    ActivateTextDrawing();
                    break;
                case DrawingToolType.TextBox:
                    ActivateTextBoxDrawing();
                    break;
                case DrawingToolType.Arrow:
                    ActivateArrowDrawing();
                    break;
                case DrawingToolType.FibonacciRetracement:
                    // Retracement and Extension both go to the same Fibonacci builder, which turns
                    // one dragged line into a set of horizontal levels.
                    ActivateFibonacciRetracement();
                    break;
                case DrawingToolType.FibonacciExtension:
                    // Use fallback implementation instead of FibonacciExtensionAnnotation
                    ActivateFibonacciFallback();
                    break;
                case DrawingToolType.Pitchfork:
                    // Use a simple line as fallback
                    ActivateLineDrawing<LineAnnotation>();
                    // Pitchfork and Brush both create a single straight LineAnnotation, the same
                    // as the trend line.
                    break;
                case DrawingToolType.Brush:
                    // Use line as fallback
                    ActivateLineDrawing<LineAnnotation>();
                    break;
                case DrawingToolType.Ray:
                case DrawingToolType.ExtendedLine:
                case DrawingToolType.Triangle:
                case DrawingToolType.Polygon:
                case DrawingToolType.Callout:
                case DrawingToolType.PriceLabel:
                case DrawingToolType.FibonacciFan:
                case DrawingToolType.FibonacciArc:
                    // For these tools no creation modifier is installed: only the pen cursor
                    // changes, and the chart keeps its current modifiers until another tool is
                    // picked.
                    break;
            }
        }

        /// <summary>
        /// Undoes ActivateTool. It drops the creation modifier reference, puts back the saved
        /// modifier group and resets the cursor, even when no tool was active.
        /// </summary>
        private void DeactivateCurrentTool()
        {
            // Remove annotation creation modifier
            if (_annotationCreationModifier != null)
            {
                // Clearing the reference is enough here, because the group that holds the modifier
                // is replaced just below.
                _annotationCreationModifier = null;
            }

            // Restore original modifiers
            if (_originalModifiers != null)
            {
                // Setting the saved group back on the surface also takes the temporary group, and
                // the creation modifier inside it, off the surface.
                _sciChart.ChartModifier = _originalModifiers;
            }

            // Restore cursor
            _sciChart.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// T must be an AnnotationBase with a parameterless constructor. Only typeof(T) is passed
        /// on, and the modifier creates the instance itself.
        /// </summary>
        private void ActivateLineDrawing<T>() where T : AnnotationBase, new()
        {
            // ReceiveHandledEvents lets the modifier see mouse events that other modifiers in the
            // group have already marked handled, so drawing still works alongside them.
            _annotationCreationModifier = new AnnotationCreationModifier
            {
                AnnotationType = typeof(T),
                IsEnabled = true,
                ReceiveHandledEvents = true
            };
            // Attaches the shared creation handler and installs the modifier group. This must come
            // after the modifier is built because it dereferences the field.
            ConfigureAnnotationCreationModifier();
        }

        /// <summary>
        /// Builds its own handler and modifier group instead of calling
        /// ConfigureAnnotationCreationModifier. The line therefore gets stroke styling from
        /// ApplyDefaultStyling and a price label, but CanEditText is never set.
        /// </summary>
        private void ActivateHorizontalLine()
        {
            _annotationCreationModifier = new AnnotationCreationModifier
            {
                AnnotationType = typeof(HorizontalLineAnnotation),
                IsEnabled = true,
                ReceiveHandledEvents = true
            };
            
            // Intercept the AnnotationCreated event to show price value and add label
            _annotationCreationModifier.AnnotationCreated += (s, e) =>
            {
                // The type check keeps the handler from touching anything the modifier creates
                // that is not a horizontal line. CurrentTool is still reset below in either case.
                if (e.NewAnnotation is HorizontalLineAnnotation hLine)
                {
                    // ApplyDefaultStyling runs first so the stroke uses the current StrokeColor
                    // and StrokeThickness. The label below reuses the same StrokeColor for its
                    // text.
                    ApplyDefaultStyling(hLine);
                    // Keeping the line editable lets the user drag it later, and the
                    // PropertyChanged handler below keeps the label in step with those drags.
                    hLine.IsEditable = true;
                    // Use AnnotationCanvas to ensure it's drawn above series
                    // Note: Z-order is controlled by the order of annotations in the collection
                    hLine.AnnotationCanvas = AnnotationCanvas.AboveChart;
                    
                    // Get the Y value
                    var yValue = Convert.ToDouble(hLine.Y1);
                    
                    // Create a label for the price value
                    var valueLabel = new TextAnnotation
                    {
                        X1 = 0.95, // Near right Y-axis (0-1 scale where 0=left, 1=right)
                        Y1 = yValue,
                        Text = $"{yValue:F2}",
                        Foreground = new SolidColorBrush(StrokeColor),
                        Background = System.Windows.Media.Brushes.Transparent,
                        BorderBrush = System.Windows.Media.Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        FontSize = 11,
                        FontWeight = FontWeights.Bold,
                        Padding = new Thickness(0),
                        HorizontalAnchorPoint = HorizontalAnchorPoint.Left,
                        VerticalAnchorPoint = VerticalAnchorPoint.Center,
                        CoordinateMode = AnnotationCoordinateMode.RelativeX, // Use relative X coordinates (0-1)
                        IsEditable = false
                    };
                    
                    // Add label to chart to ensure it's visible
                    // Note: Annotations added later appear above earlier ones in SciChart
                    _sciChart.Annotations.Add(valueLabel);
                    
                    // Update label position when line is moved
                    hLine.PropertyChanged += (sender, args) =>
                    {
                        // Only Y1 changes move the label. Other property changes on the line, such
                        // as selection or styling, leave it as it is.
                        if (args.PropertyName == nameof(HorizontalLineAnnotation.Y1))
                        {
                            // Example: after a drag to 1234.5678, the label moves to that Y and
                            // shows "1234.57", because F2 rounds to two decimals.
                            var newY = Convert.ToDouble(hLine.Y1);
                            // The label's X stays at 0.95 of the chart width, so a drag moves it
                            // only up and down.
                            valueLabel.Y1 = newY;
                            valueLabel.Text = $"{newY:F2}";
                        }
                    };
                }
                // Ends the tool after a single line. The setter's deactivation restores the
                // original modifiers, so the next click does not draw another line.
                CurrentTool = DrawingToolType.None;
            };
            
            // Create a new modifier group with the annotation creation modifier
            var newModifierGroup = new ModifierGroup();
            // The creation modifier goes into the group first, ahead of the earlier modifiers
            // copied in below.
            newModifierGroup.ChildModifiers.Add(_annotationCreationModifier);
            
            // Add back the original modifiers (like mouse wheel zoom)
            if (_originalModifiers != null)
            {
                // Copies over the earlier modifiers, such as zoom or pan, so they keep working
                // while the tool is active.
                foreach (var modifier in _originalModifiers.ChildModifiers)
                {
                    // Skips any creation modifier already in the saved group, so that the group
                    // never holds two creators that would both respond to the same gesture.
                    if (!(modifier is AnnotationCreationModifier))
                    {
                        // The same modifier instances are shared between the saved group and this
                        // new one, so their settings carry over.
                        newModifierGroup.ChildModifiers.Add(modifier);
                    }
                }
            }
            
            // Installing the group puts the creation modifier on the surface. The saved group
            // comes back in DeactivateCurrentTool.
            _sciChart.ChartModifier = newModifierGroup;
        }

        /// <summary>
        /// Vertical lines use the generic path, so unlike horizontal lines they get no value label.
        /// </summary>
        private void ActivateVerticalLine()
        {
            _annotationCreationModifier = new AnnotationCreationModifier
            {
                AnnotationType = typeof(VerticalLineAnnotation),
                IsEnabled = true,
                ReceiveHandledEvents = true
            };
            ConfigureAnnotationCreationModifier();
        }

        /// <summary>
        /// Arrows create a LineArrowAnnotation and receive line styling in ApplyDefaultStyling if
        /// that type derives from LineAnnotationBase.
        /// </summary>
        private void ActivateArrowDrawing()
        {
            _annotationCreationModifier = new AnnotationCreationModifier
            {
                AnnotationType = typeof(LineArrowAnnotation),
                IsEnabled = true,
                ReceiveHandledEvents = true
            };
            ConfigureAnnotationCreationModifier();
        }

        /// <summary>
        /// Boxes take the BoxAnnotation branch of ApplyDefaultStyling, which also adds the fill and
        /// the rectangle context menu.
        /// </summary>
        private void ActivateRectangleDrawing()
        {
            _annotationCreationModifier = new AnnotationCreationModifier
            {
                AnnotationType = typeof(BoxAnnotation),
                IsEnabled = true,
                ReceiveHandledEvents = true
            };
            ConfigureAnnotationCreationModifier();
        }

        /// <summary>
        /// Builds the same BoxAnnotation modifier as the rectangle tool, so an ellipse behaves
        /// exactly like a rectangle.
        /// </summary>
        private void ActivateEllipseDrawing()
        {
            // Use BoxAnnotation as a stand-in for an ellipse
            _annotationCreationModifier = new AnnotationCreationModifier
            {
                AnnotationType = typeof(BoxAnnotation),
                IsEnabled = true,
                ReceiveHandledEvents = true
            };
            ConfigureAnnotationCreationModifier();
        }

        /// <summary>
        /// Plain text creation. The default styling opens a text prompt and removes the annotation
        /// if the user cancels.
        /// </summary>
        private void ActivateTextDrawing()
        {
            _annotationCreationModifier = new AnnotationCreationModifier
            {
                AnnotationType = typeof(TextAnnotation),
                IsEnabled = true,
                ReceiveHandledEvents = true
            };
            ConfigureAnnotationCreationModifier();
        }

        /// <summary>
        /// Same as the text tool, plus an extra handler that gives the text a dark rounded box.
        /// </summary>
        private void ActivateTextBoxDrawing()
        {
            _annotationCreationModifier = new AnnotationCreationModifier
            {
                AnnotationType = typeof(TextAnnotation),
                IsEnabled = true,
                ReceiveHandledEvents = true
            };
            
            // Intercept the AnnotationCreated event to add background to textboxes
            _annotationCreationModifier.AnnotationCreated += (s, e) =>
            {
                // This handler is subscribed before ConfigureAnnotationCreationModifier adds the
                // shared one, and handlers run in subscription order. The Background is therefore
                // already set when SetupTextContextMenu checks it, so text boxes get a Background
                // Color menu item.
                if (e.NewAnnotation is TextAnnotation textAnnotation)
                {
                    // Add semi-transparent background for text boxes
                    textAnnotation.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(200, 0, 0, 0));
                    textAnnotation.BorderBrush = new SolidColorBrush(StrokeColor);
                    textAnnotation.BorderThickness = new Thickness(2);
                    // Padding of 8 left and right and 4 top and bottom keeps the text off the
                    // border.
                    textAnnotation.Padding = new Thickness(8, 4, 8, 4);
                    textAnnotation.CornerRadius = new CornerRadius(4);
                    textAnnotation.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                    textAnnotation.FontWeight = FontWeights.Medium;
                }
            };
            
            ConfigureAnnotationCreationModifier();
        }

        /// <summary>
        /// Goes straight to the shared Fibonacci builder, the same one used by the Extension tool.
        /// </summary>
        private void ActivateFibonacciRetracement()
        {
            // Use fallback implementation for Fibonacci Retracement
            ActivateFibonacciFallback();
        }

        /// <summary>
        /// The user drags an ordinary line, and its two Y values set the span. The handler replaces
        /// that line with seven dashed horizontal levels, each with a label, all sharing one Tag so
        /// they can be deleted together.
        /// </summary>
        private void ActivateFibonacciFallback()
        {
            // Fallback: Create multiple horizontal lines for Fibonacci retracement
            _annotationCreationModifier = new AnnotationCreationModifier
            {
                AnnotationType = typeof(LineAnnotation),
                IsEnabled = true,
                ReceiveHandledEvents = true
            };
            // This handler runs before the shared handler added by
            // ConfigureAnnotationCreationModifier. By the time the shared handler styles the
            // dragged line and resets CurrentTool, the line has already been removed from the
            // chart.
            _annotationCreationModifier.AnnotationCreated += (s, e) =>
            {
                if (e.NewAnnotation is LineAnnotation line)
                {
                    // Despite the names, Y1 is not required to be lower than Y2. The formula below
                    // always puts level 0 at Y2 and level 1 at Y1, whichever is larger.
                    var low = Convert.ToDouble(line.Y1);
                    var high = Convert.ToDouble(line.Y2);
                    // The line's end X positions every level label, so the labels line up where
                    // the drag ended.
                    var x2 = line.X2;

                    // Range is negative when the line was dragged downward, which reverses the
                    // direction the levels run.
                    var range = high - low;
                    // Seven ratios from 0 to 1. Each one yields a line and a label, so every set
                    // adds fourteen annotations.
                    var levels = new[] { 0.0, 0.236, 0.382, 0.5, 0.618, 0.786, 1.0 };
                    
                    // Create a unique tag for this Fibonacci set
                    var fibonacciTag = Guid.NewGuid().ToString();

                    foreach (var level in levels)
                    {
                        // Example: Y1 = 100 and Y2 = 200 give a range of 100. At level 0.382, Y is
                        // 200 - 38.2 = 161.8, and at level 1.0 it lands on Y1, 100.
                        var yValue = high - (range * level);
                        
                        // Create horizontal line
                        var hLine = new HorizontalLineAnnotation
                        {
                            Y1 = yValue,
                            Stroke = new SolidColorBrush(StrokeColor),
                            StrokeThickness = 1,
                            StrokeDashArray = new DoubleCollection { 2, 2 },
                            IsEditable = true,
                            Tag = "fibonacci_" + fibonacciTag
                        };

                        // Create label
                        var label = new TextAnnotation
                        {
                            X1 = x2,
                            Y1 = yValue,
                            Text = $"{level:P1} {yValue:N2}",
                            Foreground = new SolidColorBrush(StrokeColor),
                            FontSize = 12,
                            HorizontalAnchorPoint = HorizontalAnchorPoint.Left,
                            VerticalAnchorPoint = VerticalAnchorPoint.Center,
                            IsEditable = true,
                            Tag = "fibonacci_" + fibonacciTag
                        };

                        // Add delete handler to both line and label
                        hLine.PreviewKeyDown += FibonacciAnnotation_PreviewKeyDown;
                        // Both parts of each level share the handler, so pressing Delete on any
                        // line or label removes the whole set.
                        label.PreviewKeyDown += FibonacciAnnotation_PreviewKeyDown;

                        // Each level's line is added before its label, so the label is drawn over
                        // the line.
                        _sciChart.Annotations.Add(hLine);
                        _sciChart.Annotations.Add(label);
                    }

                    // Remove the temporary line
                    _sciChart.Annotations.Remove(line);
                }
            };
            
            // Called last, so the shared styling and reset handler is subscribed after the
            // Fibonacci handler and runs after it.
            ConfigureAnnotationCreationModifier();
        }

        /// <summary>
        /// Adds the shared AnnotationCreated handler and installs a modifier group that puts the
        /// creation modifier first. Every tool except the horizontal line uses this. It expects
        /// _annotationCreationModifier to be set, and the null-forgiving operator means a call
        /// without it would throw.
        /// </summary>
        private void ConfigureAnnotationCreationModifier()
        {
            // Each Activate method makes a new modifier, so this handler is attached only once per
            // modifier. It does not pile up across tool switches.
            _annotationCreationModifier!.AnnotationCreated += (s, e) =>
            {
                // A null annotation is skipped, but the tool is still reset below so the chart
                // never stays stuck in drawing mode.
                if (e.NewAnnotation != null)
                {
                    ApplyDefaultStyling(e.NewAnnotation);
                    e.NewAnnotation.IsEditable = true;
                    // CanEditText is set on every new annotation. It matters only for types that
                    // show text.
                    e.NewAnnotation.CanEditText = true;
                    // Use AnnotationCanvas to ensure it's drawn above series
                    e.NewAnnotation.AnnotationCanvas = AnnotationCanvas.AboveChart;
                }
                // Resetting here is what makes each tool create only one annotation. It restores
                // the saved modifiers and the arrow cursor through the setter.
                CurrentTool = DrawingToolType.None;
            };

            // Create a new modifier group with the annotation creation modifier
            var newModifierGroup = new ModifierGroup();
            newModifierGroup.ChildModifiers.Add(_annotationCreationModifier);
            
            // Add back the original modifiers (like mouse wheel zoom)
            if (_originalModifiers != null)
            {
                // Same copy as in ActivateHorizontalLine: the earlier modifiers are kept and any
                // older creation modifier is left out.
                foreach (var modifier in _originalModifiers.ChildModifiers)
                {
                    if (!(modifier is AnnotationCreationModifier))
                    {
                        newModifierGroup.ChildModifiers.Add(modifier);
                    }
                }
            }
            
            _sciChart.ChartModifier = newModifierGroup;
        }

        /// <summary>
        /// Styles a new annotation by its runtime type, and only the first matching case applies.
        /// Types that match none of the cases are left unstyled.
        /// </summary>
        private void ApplyDefaultStyling(IAnnotation annotation)
        {
            switch (annotation)
            {
                // Line-type annotations get only a stroke: a new brush from StrokeColor plus
                // StrokeThickness.
                case LineAnnotationBase lineAnnotation:
                    lineAnnotation.Stroke = new SolidColorBrush(StrokeColor);
                    lineAnnotation.StrokeThickness = StrokeThickness;
                    break;
                case BoxAnnotation boxAnnotation:
                    boxAnnotation.BorderBrush = new SolidColorBrush(StrokeColor);
                    // A single value sets all four sides of the border. The context menu later
                    // reads back just the Left side.
                    boxAnnotation.BorderThickness = new Thickness(StrokeThickness);
                    boxAnnotation.Background = new SolidColorBrush(FillColor);
                    boxAnnotation.IsEditable = true;
                    boxAnnotation.IsHitTestVisible = true; // Enable right-click
                    // The menu is built here, at creation time, so its items act on this
                    // particular box.
                    SetupRectangleContextMenu(boxAnnotation);
                    break;
                case TextAnnotation textAnnotation:
                    textAnnotation.Foreground = new SolidColorBrush(StrokeColor);
                    textAnnotation.FontSize = FontSize;
                    textAnnotation.FontFamily = new System.Windows.Media.FontFamily(FontFamily);
                    textAnnotation.IsEditable = true;
                    // Hit testing has to be on for the right-click handler attached in
                    // SetupTextContextMenu to fire.
                    textAnnotation.IsHitTestVisible = true; // Enable right-click
                    // Prompt for text input after creation
                    PromptForTextInput(textAnnotation);
                    SetupTextContextMenu(textAnnotation);
                    break;
            }
        }

        /// <summary>
        /// Fills a new text annotation from a modal input dialog. Cancelling takes the annotation
        /// off the chart, so an empty text box is not left behind.
        /// </summary>
        private void PromptForTextInput(TextAnnotation textAnnotation)
        {
            var inputWindow = new InputDialog("Enter text:", "Text Annotation");
            // ShowDialog returns a nullable bool. Only an explicit true counts as accepted; false
            // or null removes the annotation.
            if (inputWindow.ShowDialog() == true)
            {
                textAnnotation.Text = inputWindow.Answer;
            }
            else
            {
                _sciChart.Annotations.Remove(textAnnotation);
            }
        }

        /// <summary>
        /// Clears every annotation on the surface, including ones this class did not create, such
        /// as Fibonacci sets and price labels.
        /// </summary>
        public void DeleteAllAnnotations()
        {
            _sciChart.Annotations.Clear();
        }

        /// <summary>
        /// Deletes whatever annotations are currently selected and widens any selected Fibonacci
        /// member to its whole set. If nothing is selected, it shows a hint and makes sure
        /// annotations can be selected.
        /// </summary>
        public void DeleteSelectedAnnotations()
        {
            // Make all annotations editable temporarily to allow selection
            foreach (var annotation in _sciChart.Annotations)
            {
                // Turning on IsEditable first allows annotations to be selected on later attempts
                // as well.
                annotation.IsEditable = true;
            }
            
            // Get all selected annotations
            var selectedAnnotations = _sciChart.Annotations.Where(a => a.IsSelected).ToList();
            
            // Taking a ToList snapshot of the selection means removals below do not change the
            // collection being looped over.
            if (selectedAnnotations.Any())
            {
                // Collect annotations to remove (including Fibonacci labels)
                var annotationsToRemove = new HashSet<IAnnotation>();
                
                foreach (var selectedAnnotation in selectedAnnotations)
                {
                    if (selectedAnnotation is AnnotationBase baseAnnotation)
                    {
                        var tag = baseAnnotation.Tag as string;
                        // Only string tags that start with the Fibonacci prefix trigger removal of
                        // the whole group. Any other tag, or none, removes just the selected item.
                        if (tag != null && tag.StartsWith("fibonacci_"))
                        {
                            // Remove all annotations with the same Fibonacci tag
                            var relatedAnnotations = _sciChart.Annotations.OfType<AnnotationBase>()
                                .Where(a => (a.Tag as string) == tag)
                                .Cast<IAnnotation>()
                                .ToList();
                            foreach (var ann in relatedAnnotations)
                            {
                                annotationsToRemove.Add(ann);
                            }
                        }
                        else
                        {
                            annotationsToRemove.Add(selectedAnnotation);
                        }
                    }
                    else
                    {
                        // Annotations that are not AnnotationBase have no Tag to check, so they
                        // are removed on their own.
                        annotationsToRemove.Add(selectedAnnotation);
                    }
                }
                
                // Remove all collected annotations
                foreach (var annotation in annotationsToRemove)
                {
                    // Removal happens after all collecting is finished, so no query above ever
                    // runs against a collection that is being changed.
                    _sciChart.Annotations.Remove(annotation);
                }
            }
            else
            {
                // No annotation selected - show message
                System.Windows.MessageBox.Show(
                    "Please select an annotation first by clicking on it, then click Delete.\n\nAlternatively, click 'Clear All' to remove all drawings.", 
                    "Delete Annotation", 
                    System.Windows.MessageBoxButton.OK, 
                    System.Windows.MessageBoxImage.Information);
                
                // Ensure annotations are selectable
                EnsureAnnotationsSelectable();
            }
        }
        
        /// <summary>
        /// Makes sure annotations can be selected and deleted with the keyboard. It is called from
        /// the path where nothing was selected.
        /// </summary>
        private void EnsureAnnotationsSelectable()
        {
            // Ensure annotation selection is enabled
            if (_sciChart.ChartModifier is ModifierGroup modifierGroup)
            {
                // Check if SeriesSelectionModifier exists, if not add it
                if (!modifierGroup.ChildModifiers.Any(m => m is SeriesSelectionModifier || 
                    m.GetType().Name.Contains("Selection")))
                {
                    // Adds a selection modifier only when the group has no modifier whose type is
                    // SeriesSelectionModifier or whose type name contains "Selection". Repeated
                    // calls therefore do not stack up selection modifiers.
                    var selectionModifier = new SeriesSelectionModifier
                    {
                        ReceiveHandledEvents = true,
                        IsEnabled = true
                    };
                    // This changes the group currently on the surface. While no tool is active,
                    // that is the saved original group, so the change persists.
                    modifierGroup.ChildModifiers.Add(selectionModifier);
                }
            }
            
            // Ensure all annotations are editable for selection
            foreach (var annotation in _sciChart.Annotations)
            {
                annotation.IsEditable = true;
                
                // Add keyboard handler for delete key
                if (annotation is AnnotationBase baseAnnotation)
                {
                    // Unsubscribing before subscribing keeps one handler per annotation, even
                    // though this method can run many times.
                    baseAnnotation.PreviewKeyDown -= Annotation_PreviewKeyDown;
                    baseAnnotation.PreviewKeyDown += Annotation_PreviewKeyDown;
                }
            }
        }
        
        /// <summary>
        /// Removes only the annotation that received Delete. Fibonacci members also carry their own
        /// handler that removes the whole set.
        /// </summary>
        private void Annotation_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                if (sender is IAnnotation annotation)
                {
                    _sciChart.Annotations.Remove(annotation);
                    // Marking the key handled keeps Delete from reaching other handlers further
                    // along the event route.
                    e.Handled = true;
                }
            }
        }
        
        /// <summary>
        /// On Delete, removes every annotation sharing the sender's Fibonacci tag, so the user
        /// never has to delete the lines and labels one by one.
        /// </summary>
        private void FibonacciAnnotation_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete && sender is AnnotationBase annotation)
            {
                var tag = annotation.Tag as string;
                if (tag != null && tag.StartsWith("fibonacci_"))
                {
                    // Remove all annotations with the same Fibonacci tag
                    var relatedAnnotations = _sciChart.Annotations.OfType<AnnotationBase>()
                        .Where(a => (a.Tag as string) == tag)
                        .ToList();
                    foreach (var ann in relatedAnnotations)
                    {
                        _sciChart.Annotations.Remove(ann);
                    }
                }
                // Delete is marked handled even when the tag does not match, so Delete on such an
                // annotation does nothing else.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Builds the right-click menu for a box with these items: fill on or off, fill color, fill
        /// opacity, border color and border thickness. Every handler closes over this box and
        /// changes it directly.
        /// </summary>
        private void SetupRectangleContextMenu(BoxAnnotation boxAnnotation)
        {
            var contextMenu = new ContextMenu();
            
            var filledMenuItem = new MenuItem { Header = "Filled", IsCheckable = true };
            // The initial check mark reflects whether the current fill is visible at all, meaning
            // an alpha above zero.
            filledMenuItem.IsChecked = boxAnnotation.Background != null && 
                ((System.Windows.Media.SolidColorBrush)boxAnnotation.Background).Color.A > 0;
            // WPF has already flipped IsChecked on this checkable item before Click runs, so
            // IsChecked here is the state the user just chose.
            filledMenuItem.Click += (s, e) =>
            {
                if (filledMenuItem.IsChecked)
                {
                    var fillColor = FillColor;
                    // Turning the fill back on keeps the current brush's RGB when the brush is not
                    // Transparent, and falls back to FillColor otherwise.
                    if (boxAnnotation.Background is SolidColorBrush brush && brush.Color != Colors.Transparent)
                    {
                        // Alpha 77 out of 255 is about 30 percent, which matches the opacity
                        // dialog's default of 30.
                        fillColor = System.Windows.Media.Color.FromArgb(77, brush.Color.R, brush.Color.G, brush.Color.B);
                    }
                    boxAnnotation.Background = new SolidColorBrush(fillColor);
                }
                else
                {
                    // The fill is switched off with a fully transparent brush rather than null, so
                    // the other menu items still find a SolidColorBrush to read.
                    boxAnnotation.Background = new SolidColorBrush(Colors.Transparent);
                }
            };
            contextMenu.Items.Add(filledMenuItem);
            
            var fillColorMenuItem = new MenuItem { Header = "Fill Color..." };
            fillColorMenuItem.Click += (s, e) =>
            {
                // Seeds the color dialog with the current fill color, or with FillColor when the
                // background is not a solid brush.
                var currentColor = boxAnnotation.Background is SolidColorBrush brush ? 
                    brush.Color : FillColor;
                var selectedColor = BrivaNex.Helpers.ColorDialogHelper.ShowColorDialog(currentColor);
                if (selectedColor.HasValue)
                {
                    // Only the RGB of the chosen color is kept. Alpha is reset to 77, so picking a
                    // color also sets the opacity back to about 30 percent.
                    var fillColor = System.Windows.Media.Color.FromArgb(77, 
                        selectedColor.Value.R, selectedColor.Value.G, selectedColor.Value.B);
                    boxAnnotation.Background = new SolidColorBrush(fillColor);
                    // Choosing a color makes the fill visible, so the Filled check is updated to
                    // match.
                    filledMenuItem.IsChecked = true;
                }
            };
            contextMenu.Items.Add(fillColorMenuItem);
            
            var fillOpacityMenu = new MenuItem { Header = "Fill Opacity..." };
            fillOpacityMenu.Click += (s, e) =>
            {
                // 30 is the value shown when the background is not a solid brush.
                int currentOpacity = 30;
                if (boxAnnotation.Background is SolidColorBrush brush)
                {
                    // Converts alpha to a percentage and truncates it. Example: alpha 77 gives
                    // 30.19, which shows as 30.
                    currentOpacity = (int)((brush.Color.A / 255.0) * 100);
                }
                var inputWindow = new InputDialog($"Enter opacity percentage (0-100, current: {currentOpacity}%):", "Fill Opacity");
                inputWindow.SetInitialText(currentOpacity.ToString());
                if (inputWindow.ShowDialog() == true)
                {
                    if (int.TryParse(inputWindow.Answer, out int opacity))
                    {
                        // Input is clamped to 0 to 100. For example, 150 becomes 100 and -5
                        // becomes 0.
                        opacity = Math.Max(0, Math.Min(100, opacity));
                        if (boxAnnotation.Background is SolidColorBrush currentBrush)
                        {
                            var color = currentBrush.Color;
                            // The percentage is converted back to alpha and truncated. Example: 30
                            // gives 76.5, which becomes 76, one less than the 77 used elsewhere.
                            var newAlpha = (byte)((opacity / 100.0) * 255);
                            boxAnnotation.Background = new SolidColorBrush(
                                System.Windows.Media.Color.FromArgb(newAlpha, color.R, color.G, color.B));
                        }
                    }
                }
            };
            contextMenu.Items.Add(fillOpacityMenu);
            
            var borderColorMenuItem = new MenuItem { Header = "Border Color..." };
            borderColorMenuItem.Click += (s, e) =>
            {
                // Seeds the dialog with the current border color, or StrokeColor when the border
                // is not a solid brush.
                var currentColor = boxAnnotation.BorderBrush is SolidColorBrush brush ? 
                    brush.Color : StrokeColor;
                var selectedColor = BrivaNex.Helpers.ColorDialogHelper.ShowColorDialog(currentColor);
                if (selectedColor.HasValue)
                {
                    // Unlike fill colors, the chosen border color keeps its own alpha.
                    boxAnnotation.BorderBrush = new SolidColorBrush(selectedColor.Value);
                }
            };
            contextMenu.Items.Add(borderColorMenuItem);
            
            var borderThicknessMenuItem = new MenuItem { Header = "Border Thickness..." };
            borderThicknessMenuItem.Click += (s, e) =>
            {
                var currentBorderThickness = boxAnnotation.BorderThickness;
                // Only the left side is shown as the current value. The border was set uniform, so
                // all four sides normally match.
                var borderThicknessValue = currentBorderThickness.Left;
                var inputWindow = new InputDialog($"Enter border thickness (current: {borderThicknessValue}):", "Border Thickness");
                if (inputWindow.ShowDialog() == true)
                {
                    if (double.TryParse(inputWindow.Answer, out double thickness))
                    {
                        // The parsed value is applied to all four sides without a range check.
                        // Input that does not parse leaves the border unchanged.
                        boxAnnotation.BorderThickness = new Thickness(thickness);
                    }
                }
            };
            contextMenu.Items.Add(borderThicknessMenuItem);
            
            if (boxAnnotation is AnnotationBase box)
            {
                // Sets the menu as the box's ContextMenu and also opens it from its own
                // right-button handler.
                box.ContextMenu = contextMenu;
                box.MouseRightButtonUp += (sender, e) =>
                {
                    contextMenu.IsOpen = true;
                    // Marking the right-click handled keeps it from reaching chart modifiers
                    // further along the event route.
                    e.Handled = true;
                };
                box.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Builds the right-click menu for a text annotation: preset and custom font sizes, text
        /// color, an optional background color and text editing. Every handler closes over this one
        /// annotation.
        /// </summary>
        private void SetupTextContextMenu(TextAnnotation textAnnotation)
        {
            var contextMenu = new ContextMenu();
            
            var fontSizeMenu = new MenuItem { Header = "Font Size" };
            // Ten preset sizes. Each item starts checked if its size is within 0.1 of the current
            // font size.
            foreach (var size in new[] { 10, 12, 14, 16, 18, 20, 24, 28, 32, 36 })
            {
                var sizeMenuItem = new MenuItem 
                { 
                    Header = size.ToString(),
                    IsCheckable = true,
                    IsChecked = Math.Abs(textAnnotation.FontSize - size) < 0.1
                };
                
                // Copies the loop value into a local the click handler captures, so each item
                // keeps its own size.
                var capturedSize = size;
                sizeMenuItem.Click += (s, e) =>
                {
                    textAnnotation.FontSize = capturedSize;
                    // Update checkmarks
                    foreach (MenuItem item in fontSizeMenu.Items)
                    {
                        // After a preset is picked, only that item stays checked, which makes the
                        // list behave like radio buttons.
                        item.IsChecked = item == sizeMenuItem;
                    }
                };
                fontSizeMenu.Items.Add(sizeMenuItem);
            }
            contextMenu.Items.Add(fontSizeMenu);
            
            var customSizeMenuItem = new MenuItem { Header = "Custom Size..." };
            customSizeMenuItem.Click += (s, e) =>
            {
                var inputWindow = new InputDialog($"Enter font size (current: {textAnnotation.FontSize}):", "Font Size");
                if (inputWindow.ShowDialog() == true)
                {
                    // Only positive sizes that parse are applied. A custom size does not update
                    // the preset check marks.
                    if (double.TryParse(inputWindow.Answer, out double fontSize) && fontSize > 0)
                    {
                        textAnnotation.FontSize = fontSize;
                    }
                }
            };
            contextMenu.Items.Add(customSizeMenuItem);
            
            contextMenu.Items.Add(new System.Windows.Controls.Separator());
            
            var textColorMenuItem = new MenuItem { Header = "Text Color..." };
            textColorMenuItem.Click += (s, e) =>
            {
                // Seeds the dialog with the current text color, or with white when the foreground
                // is not a solid brush.
                var currentColor = textAnnotation.Foreground is SolidColorBrush brush ? 
                    brush.Color : Colors.White;
                
                var selectedColor = BrivaNex.Helpers.ColorDialogHelper.ShowColorDialog(currentColor);
                if (selectedColor.HasValue)
                {
                    textAnnotation.Foreground = new SolidColorBrush(selectedColor.Value);
                }
            };
            contextMenu.Items.Add(textColorMenuItem);
            
            // The Background Color item appears only if a background exists when the menu is
            // built. Text boxes have one because their styling handler runs before this method.
            if (textAnnotation.Background != null)
            {
                var backgroundColorMenuItem = new MenuItem { Header = "Background Color..." };
                backgroundColorMenuItem.Click += (s, e) =>
                {
                    var currentColor = textAnnotation.Background is SolidColorBrush brush ? 
                        brush.Color : System.Windows.Media.Color.FromArgb(128, 0, 0, 0);
                    var selectedColor = BrivaNex.Helpers.ColorDialogHelper.ShowColorDialog(currentColor);
                    if (selectedColor.HasValue)
                    {
                        textAnnotation.Background = new SolidColorBrush(selectedColor.Value);
                    }
                };
                contextMenu.Items.Add(backgroundColorMenuItem);
            }
            
            contextMenu.Items.Add(new System.Windows.Controls.Separator());
            
            var editTextMenuItem = new MenuItem { Header = "Edit Text..." };
            editTextMenuItem.Click += (s, e) =>
            {
                var inputWindow = new InputDialog("Edit text:", "Text Annotation");
                // Prefills the dialog with the current text so the user can edit it rather than
                // retype it. Cancelling leaves the text unchanged.
                inputWindow.SetInitialText(textAnnotation.Text);
                if (inputWindow.ShowDialog() == true)
                {
                    textAnnotation.Text = inputWindow.Answer;
                }
            };
            contextMenu.Items.Add(editTextMenuItem);
            
            if (textAnnotation is AnnotationBase text)
            {
                text.ContextMenu = contextMenu;
                // As with boxes, right-click opens the menu directly and is marked handled so
                // chart modifiers do not also act on it.
                text.MouseRightButtonUp += (sender, e) =>
                {
                    contextMenu.IsOpen = true;
                    e.Handled = true;
                };
                text.IsHitTestVisible = true;
            }
        }
    }
}
