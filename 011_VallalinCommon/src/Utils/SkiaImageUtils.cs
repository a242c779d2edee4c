/*
 * SkiaSharp helpers that resize, encode and decode images, draw centred multi-line text into a
 * fixed-size bitmap, and join bitmaps side by side. Text drawing either fits a font size to the
 * box or uses a given size, and text is split into lines on Environment.NewLine. Each method that
 * returns an SKBitmap creates a new one, which the caller owns.
 */
using SkiaSharp;

namespace Vallalin.Common.Utils;

public static class SkiaImageUtils
{
    public static SKFont GetDefaultFont()
    {
        return new SKFont(SKTypeface.CreateDefault());
    }

    public static SKBitmap Resize(SKBitmap image, int newWidth, bool onlyResizeIfWider = true)
    {
        // With onlyResizeIfWider, an image no wider than newWidth keeps its width, so it is never
        // enlarged. The height follows the aspect ratio in integer math, so 1000×600 resized to
        // 500 gives 500×300.
        if (onlyResizeIfWider && image.Width <= newWidth)
        {
            newWidth = image.Width;
        }

        var newHeight = image.Height * newWidth / image.Width;
        return image.Resize(new SKSizeI(newWidth, newHeight), SKFilterQuality.None);
    }

    public static byte[] Resize(byte[] imageData, int newWidth, bool onlyResizeIfWider = true)
    {
        // Decodes, resizes and re-encodes as PNG, disposing both intermediate bitmaps. The input
        // can be any format Skia decodes.
        using var image = ToPngImage(imageData);
        using var resized = Resize(image, newWidth, onlyResizeIfWider);
        return ToPngByteArray(resized);
    }

    public static SKFont AdjustFont(SKFont font, string text, int width, int height)
    {
        using var paint = new SKPaint(font);
        var textWidth = paint.MeasureText(text);
        // Scales the size so the text spans 95% of width: a 12-point font that measures 200 px in
        // a 400 px box becomes 22.8. If that reaches height, it is capped at 0.95 × height. Empty
        // text measures 0, which gives infinity, and the cap then replaces it.
        var newFontSize = (0.95f * width * paint.TextSize) / textWidth;
        if (newFontSize >= height)
        {
            newFontSize = 0.95f * height;
        }

        paint.TextSize = newFontSize;
        return paint.ToFont();
    }

    public static SKBitmap DrawText(string text, SKFont font, SKColor textColor, SKColor backColor, int width, int height, float? fontSize = null)
    {
        // Without fontSize, the font is fitted by AdjustFont, which measures the whole text as one
        // run with its newlines included. With fontSize, the given size is used unchanged.
        var finalFont = fontSize == null
            ? AdjustFont(font, text, width, height)
            : new SKFont(font.Typeface, fontSize.Value, font.ScaleX, font.SkewX);

        var image = new SKBitmap(width, height);
        using var paint = new SKPaint(finalFont)
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            StrokeWidth = 4f,
            Color = textColor,
        };
        using var canvas = new SKCanvas(image);

        canvas.Clear(backColor);

        var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        var lineHeight = paint.TextSize * 1.2f;
        var totalTextHeight = lines.Length * lineHeight;
        // Lines sit 1.2 × text size apart and the block is centred vertically. Ascent is negative,
        // so subtracting it moves the first baseline down from the top of the block far enough for
        // the glyph tops to fit.
        var startY = ((height - totalTextHeight) / 2) - paint.FontMetrics.Ascent;

        foreach (var line in lines)
        {
            SKRect bounds = default;
            paint.MeasureText(line, ref bounds);
            // Centres each line horizontally from its measured bounds rather than from its advance
            // width.
            var startX = (width / 2) - bounds.MidX;
            canvas.DrawText(line, startX, startY, paint);
            startY += lineHeight;
        }

        return image;
    }

    public static SKBitmap DrawTextWithDynamicFontSize(string text, SKFont font, SKColor textColor, SKColor backColor, int width, int height)
    {
        using var tempPaint = new SKPaint(font) { IsAntialias = true, Color = textColor };
        var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);

        // Определяем максимальную ширину строки
        var maxLineWidth = lines.Max(line => tempPaint.MeasureText(line));
        var lineHeight = tempPaint.TextSize * 1.2f;

        // Расчёт соотношения сторон
        var totalHeight = lines.Length * lineHeight;
        var scaleFactor = Math.Min(width / maxLineWidth, height / totalHeight); // Выбираем минимальный масштаб

        // Применяем масштабирование
        var newFontSize = font.Size * scaleFactor;
        var finalFont = new SKFont(font.Typeface, newFontSize, font.ScaleX, font.SkewX);

        var image = new SKBitmap(width, height);
        using var paint = new SKPaint(finalFont)
        {
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
            StrokeWidth = 4f,
            Color = textColor,
        };
        using var canvas = new SKCanvas(image);

        canvas.Clear(backColor);

        // The first baseline is one scaled line height below the top of the centred block, not the
        // font ascent used in DrawText.
        var startY = ((height - (totalHeight * scaleFactor)) / 2) + (lineHeight * scaleFactor);

        foreach (var line in lines)
        {
            SKRect bounds = default;
            paint.MeasureText(line, ref bounds);
            var startX = (width / 2) - bounds.MidX;
            canvas.DrawText(line, startX, startY, paint);
            startY += lineHeight * scaleFactor;
        }

        return image;
    }

    public static byte[] ToPngByteArray(SKBitmap image)
    {
        // Encodes as PNG and copies the encoded bytes into a new array before the SKData is
        // disposed.
        using var resizedData = image.Encode(SKEncodedImageFormat.Png, quality: 100);
        return resizedData.ToArray();
    }

    public static SKBitmap ToPngImage(byte[] data)
    {
        // Despite the name, this decodes any image format Skia supports, not only PNG.
        var bitmap = SKBitmap.Decode(data);
        return bitmap;
    }

    public static SKBitmap MergeImagesHorizontally(params SKBitmap[] images)
    {
        // The canvas is as wide as all images together and as tall as the tallest one. Images are
        // drawn left to right along the top, so the transparent clear shows below shorter ones. An
        // empty argument list makes Max throw.
        var height = images.Max(x => x.Height);
        var width = images.Sum(image => image.Width);
        var bmp = new SKBitmap(width, height);

        using var canvas = new SKCanvas(bmp);
        canvas.Clear();

        var point = new SKPoint(0, 0);
        foreach (var image in images)
        {
            canvas.DrawBitmap(image, point);
            point.X += image.Width;
        }

        return bmp;
    }
}
