/*
 * A bordered header cell holding a centred TextBlock with three stored captions; setting Level 1,
 * 2 or 3 picks the caption, background brush and font size together.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Smart.Paneles;

public sealed class CalendarItem : Border
{
    public TextBlock TextBlock;

    /// <summary>
    /// Level starts at 0, so the first assignment of 1, 2 or 3 always restyles the cell; other
    /// values are only stored. Because the setter returns when the value is unchanged, re-setting
    /// the same level keeps a caption written directly to Text, while a real change overwrites it
    /// with Text1, Text2 or Text3.
    /// </summary>
    private int level;
    public int Level
    {
        get => level;
        set
        {
            if (level == value)
                return;
            level = value;
            switch(level)
            {
                case 1:
                    Text = Text1;
                    Background = Smart.Objetos.Variables.FirstLevelColor;
                    TextBlock.FontSize = 12;
                    break;
                case 2:
                    Text = Text2;
                    Background = Smart.Objetos.Variables.SecondLevelColor;
                    TextBlock.FontSize = 10;
                    break;
                case 3:
                    Text = Text3;
                    Background = Smart.Objetos.Variables.ThirdLevelColor;
                    TextBlock.FontSize = 10;
                    break;
            }
        }
    }

    public string Text
    {
        get => TextBlock.Text;
        set => TextBlock.Text = value;
    }

    public string Text1 = "";
    public string Text2 = "";
    public string Text3 = "";

    public CalendarItem(int FontSize=0, SolidColorBrush Foreground = null)
    {
        TextBlock = new TextBlock();
        // Zero keeps the TextBlock's default font size.
        if(FontSize != 0)
            TextBlock.FontSize = FontSize;
        TextBlock.Foreground = Foreground ?? Brushes.White;
        TextBlock.TextAlignment = TextAlignment.Center;
        TextBlock.VerticalAlignment = VerticalAlignment.Center;
        BorderBrush = Brushes.Black;
        Child = TextBlock;
    }

    public override string ToString()
    {
        return Text;
    }
}
