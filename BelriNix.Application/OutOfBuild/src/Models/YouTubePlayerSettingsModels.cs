/*
 * Enumerations for template element kinds, their on-screen placement, and screen orientation.
 */
namespace BelriNix.Application.Models;

public enum TemplateElementType { Logo, Text, Clock, Date, BottomBar, Frame, QrCode }

public enum TemplatePlacement { TopLeft, TopRight, BottomLeft, BottomRight, Center, Bottom }

public enum ScreenOrientation { Landscape, Portrait, Square }
