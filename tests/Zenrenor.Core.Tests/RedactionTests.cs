using SkiaSharp;
using Zenrenor.Core.Recognition;
using Zenrenor.Core.Redaction;

namespace Zenrenor.Core.Tests;

public class RedactionTests
{
    [Fact]
    public void DetectedValuesHaveTheirBoxesDestroyed()
    {
        // Three lines: a labelled email, a plain total, and a card number that fails Luhn.
        var text = RecognisedText.FromLines(
        [
            [("Email", new SKRectI(0, 0, 40, 10)), ("jane@example.com", new SKRectI(50, 0, 150, 10))],
            [("Total", new SKRectI(0, 20, 40, 30)), ("42", new SKRectI(50, 20, 70, 30))],
            [("4111-1111-1111-1112", new SKRectI(0, 40, 150, 50))],
        ]);
        using var image = new SKBitmap(160, 60);
        image.Erase(SKColors.White);

        // Build only proposes candidates. Apply destroys just the enabled ones.
        var plan = RedactionPlan.Build(text);
        var result = plan.Apply(image);

        Assert.Equal([PiiKind.Email, PiiKind.CreditCard], plan.Candidates.Select(c => c.Kind));
        Assert.Equal([true, false], plan.Candidates.Select(c => c.IsEnabled)); // a card failing Luhn is only listed
        // Only the email is destroyed, because the card candidate is disabled.
        Assert.Equal(1, result.RegionsDestroyed);
        Assert.Equal(SKColors.Black, image.GetPixel(100, 5));
        Assert.Equal(SKColors.Black, image.GetPixel(48, 5)); // padded past the word's edge
        Assert.Equal(SKColors.White, image.GetPixel(20, 25));
        // The disabled card's box stays untouched.
        Assert.Equal(SKColors.White, image.GetPixel(100, 45));
    }

    /// <summary>
    /// A label raises confidence. The same TFN digits are Medium bare and High after "TFN", and a
    /// failing checksum stays Low even with the label.
    /// </summary>
    [Theory]
    [InlineData("pay 4111 1111 1111 1111 now", PiiKind.CreditCard, PiiConfidence.High, "4111 1111 1111 1111")]
    [InlineData("ref 4111 1111 1111 1112", PiiKind.CreditCard, PiiConfidence.Low, "4111 1111 1111 1112")]
    [InlineData("number 123 456 782", PiiKind.TaxFileNumber, PiiConfidence.Medium, "123 456 782")]
    [InlineData("TFN 123 456 782", PiiKind.TaxFileNumber, PiiConfidence.High, "123 456 782")]
    [InlineData("TFN 123 456 789", PiiKind.TaxFileNumber, PiiConfidence.Low, "123 456 789")]
    [InlineData("ABN 51 824 753 556", PiiKind.Abn, PiiConfidence.High, "51 824 753 556")]
    [InlineData("ACN 004 085 616", PiiKind.Acn, PiiConfidence.High, "004 085 616")]
    [InlineData("call 0412 345 678", PiiKind.PhoneNumber, PiiConfidence.High, "0412 345 678")]
    [InlineData("DOB: 01/02/1990", PiiKind.DateOfBirth, PiiConfidence.High, "01/02/1990")]
    [InlineData("host 192.168.1.10", PiiKind.IpAddress, PiiConfidence.Medium, "192.168.1.10")]
    [InlineData("password: hunter2hunter2", PiiKind.ApiKey, PiiConfidence.Medium, "hunter2hunter2")]
    public void DetectorConfirmsValuesByTheirChecksumsAndLabels(string text, PiiKind kind, PiiConfidence confidence, string value)
    {
        var match = Assert.Single(new PiiDetector().Detect(text));

        Assert.Equal((kind, confidence, value), (match.Kind, match.Confidence, match.Text));
        // Start and Length must point at the value inside the original text, not at its label.
        Assert.Equal(value, text.Substring(match.Start, match.Length));
    }

    [Theory]
    [InlineData("order 1234 5678 9012 3456")]   // no known prefix and fails Luhn
    [InlineData("number 123 456 789")]          // fails the TFN checksum, unlabelled
    [InlineData("born in 1990, 01/02/1990")]    // an unlabelled date is not flagged by default
    public void ValuesFailingEveryCheckAreNotReported(string text) =>
        Assert.Empty(new PiiDetector().Detect(text));
}
