using System.Text.RegularExpressions;

namespace Zenrenor.Core.Redaction;

/// <summary>
/// The built-in detector: pattern matches confirmed by checksums (Luhn for cards, the ATO and
/// ASIC weightings for Australian identifiers) and by labels written next to the value.
/// </summary>
/// <remarks>
/// Every pattern runs under a time limit. A pattern that runs out of time on a pathological input
/// is abandoned, the others still run, and <see cref="Scan"/> says which check did not finish.
/// When two detections overlap, the more certain one is kept.
/// </remarks>
public sealed class PiiDetector : IPiiDetector
{
    /// <summary>
    /// Each regex operation that runs longer than this throws RegexMatchTimeoutException. Scan
    /// catches it for each check separately.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(250);
    private const RegexOptions Options = RegexOptions.CultureInvariant | RegexOptions.Compiled;

    private static readonly Regex EmailPattern = new(
        @"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}", Options, Timeout);

    /// <summary>
    /// 13 to 19 digits, with at most one space or dash between digits. The lookarounds stop a match
    /// from starting or ending inside a longer run of digits and dashes.
    /// </summary>
    private static readonly Regex CardPattern = new(@"(?<![\d-])\d(?:[ -]?\d){12,18}(?![\d-])", Options, Timeout);

    /// <summary>
    /// Eight or nine digits in groups of 3-3-2 or 3-3-3. Both TFNs and ACNs use this pattern, so
    /// one number can be reported as both until KeepMostCertain picks one.
    /// </summary>
    private static readonly Regex NineDigitPattern = new(@"(?<!\d[ -]?)\d{3}[ -]?\d{3}[ -]?\d{2,3}(?![ -]?\d)", Options, Timeout);

    /// <summary>
    /// Eleven digits in groups of 2-3-3-3.
    /// </summary>
    private static readonly Regex AbnPattern = new(@"(?<!\d[ -]?)\d{2}[ -]?\d{3}[ -]?\d{3}[ -]?\d{3}(?![ -]?\d)", Options, Timeout);

    /// <summary>
    /// Ten digits in groups of 4-5-1, with an optional eleventh digit after a space, slash or dash.
    /// </summary>
    private static readonly Regex MedicarePattern = new(@"(?<!\d[ -]?)\d{4}[ -]?\d{5}[ -]?\d(?:[ /-]?\d)?(?![ -]?\d)", Options, Timeout);

    /// <summary>
    /// The first branch takes +61 or leading-0 numbers with eight more digits, then 1300/1800 plus
    /// six digits, 13 plus four digits, and any other country code. The (?!61) stops a malformed
    /// +61 number from falling into the generic international branch.
    /// </summary>
    private static readonly Regex PhonePattern = new(
        @"(?<![\d+])(?:(?:\+61[ -]?|\(?0)[2-478]\)?(?:[ -]?\d){8}|1[38]00(?:[ -]?\d){6}|13[ -]?\d{2}[ -]?\d{2}|\+(?!61)[1-9]\d{0,2}(?:[ -]?\d){6,12})(?!\d)",
        Options, Timeout);

    private static readonly Regex IpPattern = new(
        @"(?<![\d.])(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)(?![\d.]*\d)", Options, Timeout);

    /// <summary>
    /// A number (for example "12" or "3/45"), one to three capitalised words, then a street type.
    /// The optional locality group, made of state plus a four-digit postcode, raises confidence in
    /// FindAddresses.
    /// </summary>
    private static readonly Regex AddressPattern = new(
        @"\b\d{1,5}[A-Za-z]?(?:/\d{1,5})?\s+(?:[A-Z][a-z]+\s+){1,3}(?:Street|St|Road|Rd|Avenue|Ave|Drive|Dr|Court|Ct|Place|Pl|Lane|Ln|Crescent|Cres|Parade|Pde|Highway|Hwy|Terrace|Tce|Boulevard|Blvd|Way|Close|Circuit|Cct)\b\.?(?<locality>,?\s+[A-Z][A-Za-z]+(?:\s+[A-Z][A-Za-z]+)*,?\s+(?:NSW|VIC|QLD|SA|WA|TAS|NT|ACT)\s+\d{4})?",
        Options, Timeout);

    /// <summary>
    /// Three forms: 1/2/2024 (also with dots or dashes, and two-digit years), "3 March 2024", and
    /// ISO 2024-03-01.
    /// </summary>
    private const string DatePart =
        @"\d{1,2}[/.-]\d{1,2}[/.-](?:\d{4}|\d{2})|\d{1,2}\s+(?:Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Sept|Oct|Nov|Dec)[a-z]*\.?\s+\d{4}|\d{4}-\d{2}-\d{2}";

    /// <summary>
    /// Only the label ignores case. The reported match is the date group alone, so redaction leaves
    /// the label readable.
    /// </summary>
    private static readonly Regex LabelledDatePattern = new(
        @"(?i:\b(?:DOB|D\.O\.B\.?|date\s+of\s+birth|birth\s*date|born(?:\s+on)?))\s*[:\-]?\s*(?<date>" + DatePart + ")",
        Options, Timeout);

    /// <summary>
    /// A date may not touch other digits, slashes or dashes, but a trailing full stop is allowed,
    /// as in "on 1/2/2024.".
    /// </summary>
    private static readonly Regex DatePattern = new(@"(?<![\d/.-])(?:" + DatePart + @")(?![\d/-])", Options, Timeout);

    /// <summary>
    /// Fixed-prefix key formats. The last alternative is three dot-separated base64url segments,
    /// the shape of a JWT.
    /// </summary>
    private static readonly Regex KnownKeyPattern = new(
        @"\b(?:sk-(?:proj-)?[A-Za-z0-9_-]{20,}|AKIA[0-9A-Z]{16}|gh[pousr]_[A-Za-z0-9]{36,}|github_pat_[A-Za-z0-9_]{22,}|xox[abprs]-[A-Za-z0-9-]{10,}|AIza[0-9A-Za-z_-]{35}|eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,})",
        Options, Timeout);

    /// <summary>
    /// Only the value (at least eight characters with no whitespace or quotes) is reported, not the
    /// label or the '=' or ':'.
    /// </summary>
    private static readonly Regex LabelledSecretPattern = new(
        @"(?i:\b(?:api[_ -]?key|secret|access[_ -]?token|auth[_ -]?token|token|password|passwd|pwd)\b)\s*[:=]\s*[""']?(?<value>[^\s""']{8,})",
        Options, Timeout);

    /// <summary>
    /// 24 or more characters from the base64 and base64url alphabets, not part of a longer such
    /// run.
    /// </summary>
    private static readonly Regex LongTokenPattern = new(@"(?<![A-Za-z0-9+/_=-])[A-Za-z0-9+/_=-]{24,}(?![A-Za-z0-9+/_=-])", Options, Timeout);

    private readonly PiiDetectorOptions _options;

    public PiiDetector(PiiDetectorOptions? options = null)
    {
        _options = options ?? PiiDetectorOptions.Default;
    }

    /// <summary>
    /// This drops the completeness flag. Callers that must know whether a check timed out should
    /// use Scan.
    /// </summary>
    public IReadOnlyList<PiiMatch> Detect(string text) => Scan(text).Matches;

    public PiiScan Scan(string text)
    {
        // Null or empty text is a complete scan with no matches.
        if (string.IsNullOrEmpty(text))
            return new PiiScan([], Complete: true, IncompleteAt: null);

        var found = new List<PiiMatch>();
        string? incompleteAt = null;

        // Kinds excluded by the options are skipped without a trace. If several checks time out,
        // incompleteAt names only the first.
        void Run(PiiKind kind, string what, Action<string, List<PiiMatch>> check)
        {
            if (!_options.Includes(kind)) return;
            try
            {
                check(text, found);
            }
            catch (RegexMatchTimeoutException)
            {
                // What was found before the limit is kept; the scan is reported as incomplete.
                incompleteAt ??= what;
            }
        }

        // KeepMostCertain's sort is stable, so on equal confidence, length and start this order
        // decides. For example, a labelled number passing both the TFN and ACN checksums is
        // reported as a TFN.
        Run(PiiKind.Email, "email addresses", FindEmails);
        Run(PiiKind.CreditCard, "card numbers", FindCards);
        Run(PiiKind.TaxFileNumber, "tax file numbers", FindTaxFileNumbers);
        Run(PiiKind.Abn, "ABNs", FindAbns);
        Run(PiiKind.Acn, "ACNs", FindAcns);
        Run(PiiKind.MedicareNumber, "Medicare numbers", FindMedicareNumbers);
        Run(PiiKind.PhoneNumber, "phone numbers", FindPhoneNumbers);
        Run(PiiKind.IpAddress, "IP addresses", FindIpAddresses);
        Run(PiiKind.PostalAddress, "postal addresses", FindAddresses);
        Run(PiiKind.DateOfBirth, "dates of birth", FindDatesOfBirth);
        Run(PiiKind.ApiKey, "API keys", FindApiKeys);

        return new PiiScan(KeepMostCertain(found), incompleteAt is null, incompleteAt);
    }

    private static void FindEmails(string text, List<PiiMatch> found)
    {
        foreach (Match m in EmailPattern.Matches(text))
            found.Add(Make(PiiKind.Email, m, PiiConfidence.High, "looks like an email address"));
    }

    private static void FindCards(string text, List<PiiMatch> found)
    {
        foreach (Match m in CardPattern.Matches(text))
        {
            bool checksum = Luhn.IsValid(m.Value);
            bool issuer = Luhn.HasKnownIssuerPrefix(m.Value);
            // Checksum with a known prefix is High, checksum alone is Medium, and prefix alone is
            // Low. A digit run with neither is dropped.
            if (checksum)
            {
                found.Add(Make(PiiKind.CreditCard, m, issuer ? PiiConfidence.High : PiiConfidence.Medium,
                    issuer ? "passes the Luhn checksum with a known card prefix" : "passes the Luhn checksum"));
            }
            else if (issuer)
            {
                found.Add(Make(PiiKind.CreditCard, m, PiiConfidence.Low, "has a card prefix but failed the Luhn checksum"));
            }
        }
    }

    private static void FindTaxFileNumbers(string text, List<PiiMatch> found)
    {
        foreach (Match m in NineDigitPattern.Matches(text))
        {
            bool labelled = LabelledBefore(text, m.Index, "TFN", "tax file");
            // A TFN that fails the checksum is kept only when it is labelled.
            if (AustralianIdentifiers.IsValidTaxFileNumber(m.Value))
            {
                found.Add(Make(PiiKind.TaxFileNumber, m, labelled ? PiiConfidence.High : PiiConfidence.Medium,
                    labelled ? "labelled as a TFN and passes the TFN checksum" : "passes the TFN checksum"));
            }
            else if (labelled)
            {
                found.Add(Make(PiiKind.TaxFileNumber, m, PiiConfidence.Low, "labelled as a TFN but failed the TFN checksum"));
            }
        }
    }

    private static void FindAbns(string text, List<PiiMatch> found)
    {
        foreach (Match m in AbnPattern.Matches(text))
        {
            // A failed checksum drops the number even when it is labelled.
            if (!AustralianIdentifiers.IsValidAbn(m.Value)) continue;
            bool labelled = LabelledBefore(text, m.Index, "ABN", "business number");
            found.Add(Make(PiiKind.Abn, m, labelled ? PiiConfidence.High : PiiConfidence.Medium,
                labelled ? "labelled as an ABN and passes the ABN checksum" : "passes the ABN checksum"));
        }
    }

    private static void FindAcns(string text, List<PiiMatch> found)
    {
        foreach (Match m in NineDigitPattern.Matches(text))
        {
            if (!AustralianIdentifiers.IsValidAcn(m.Value)) continue;
            // One number in ten passes this checksum, so only a label makes it likely.
            bool labelled = LabelledBefore(text, m.Index, "ACN", "company number");
            found.Add(Make(PiiKind.Acn, m, labelled ? PiiConfidence.High : PiiConfidence.Low,
                labelled ? "labelled as an ACN and passes the ACN checksum" : "passes the ACN checksum"));
        }
    }

    private static void FindMedicareNumbers(string text, List<PiiMatch> found)
    {
        foreach (Match m in MedicarePattern.Matches(text))
        {
            // The slash separator the pattern allows becomes a space before the checksum is run.
            if (!AustralianIdentifiers.IsValidMedicareNumber(m.Value.Replace('/', ' '))) continue;
            bool labelled = LabelledBefore(text, m.Index, "Medicare");
            found.Add(Make(PiiKind.MedicareNumber, m, labelled ? PiiConfidence.High : PiiConfidence.Low,
                labelled ? "labelled as a Medicare number and passes its checksum" : "passes the Medicare checksum"));
        }
    }

    private static void FindPhoneNumbers(string text, List<PiiMatch> found)
    {
        foreach (Match m in PhonePattern.Matches(text))
        {
            bool labelled = LabelledBefore(text, m.Index, "phone", "mobile", "tel", "call", "ph", "fax");
            found.Add(Make(PiiKind.PhoneNumber, m, labelled ? PiiConfidence.High : PiiConfidence.Medium,
                labelled ? "labelled as a phone number" : "matches a phone number format"));
        }
    }

    private static void FindIpAddresses(string text, List<PiiMatch> found)
    {
        foreach (Match m in IpPattern.Matches(text))
            found.Add(Make(PiiKind.IpAddress, m, PiiConfidence.Medium, "looks like an IPv4 address"));
    }

    private static void FindAddresses(string text, List<PiiMatch> found)
    {
        foreach (Match m in AddressPattern.Matches(text))
        {
            bool locality = m.Groups["locality"].Success;
            found.Add(Make(PiiKind.PostalAddress, m, locality ? PiiConfidence.High : PiiConfidence.Medium,
                locality ? "a street address with state and postcode" : "looks like a street address"));
        }
    }

    private void FindDatesOfBirth(string text, List<PiiMatch> found)
    {
        foreach (Match m in LabelledDatePattern.Matches(text))
        {
            var date = m.Groups["date"];
            // The date group's own index is used, so the match covers the date and not the label.
            found.Add(Make(PiiKind.DateOfBirth, date.Index, date.Value, PiiConfidence.High, "labelled as a date of birth"));
        }

        // Unlabelled dates overlap the labelled ones found above. The labelled High match wins in
        // KeepMostCertain.
        if (!_options.FlagUnlabelledDates) return;
        foreach (Match m in DatePattern.Matches(text))
            found.Add(Make(PiiKind.DateOfBirth, m, PiiConfidence.Low, "a date, which could be a birth date"));
    }

    private void FindApiKeys(string text, List<PiiMatch> found)
    {
        foreach (Match m in KnownKeyPattern.Matches(text))
            found.Add(Make(PiiKind.ApiKey, m, PiiConfidence.High, "matches a known key or token format"));

        foreach (Match m in LabelledSecretPattern.Matches(text))
        {
            var value = m.Groups["value"];
            found.Add(Make(PiiKind.ApiKey, value.Index, value.Value, PiiConfidence.Medium, "labelled as a key, token or password"));
        }

        // Opt-in: unlike the two key checks above, this one needs FlagHighEntropyStrings.
        if (!_options.FlagHighEntropyStrings) return;
        foreach (Match m in LongTokenPattern.Matches(text))
        {
            if (LooksRandom(m.Value))
                found.Add(Make(PiiKind.ApiKey, m, PiiConfidence.Low, "a long random-looking string"));
        }
    }

    /// <summary>Whether one of the labels appears shortly before the value, ignoring case.</summary>
    private static bool LabelledBefore(string text, int index, params string[] labels)
    {
        // Only the 24 characters before the value are searched. A label anywhere in that window
        // counts, even with other words between it and the value.
        int from = Math.Max(0, index - 24);
        var before = text.AsSpan(from, index - from);
        foreach (var label in labels)
        {
            if (before.Contains(label, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>Mixed letters and digits with high Shannon entropy: how generated secrets look.</summary>
    private static bool LooksRandom(string value)
    {
        bool letters = value.Any(char.IsAsciiLetter);
        bool digits = value.Any(char.IsAsciiDigit);
        // All-letter or all-digit runs are never treated as random, however long they are.
        if (!letters || !digits) return false;

        // Shannon entropy in bits per character over the value's own characters. It cannot exceed
        // log2 of the number of distinct characters, so reaching 3.5 needs at least 12 distinct
        // characters (log2 12 ≈ 3.58).
        double entropy = 0;
        foreach (var group in value.GroupBy(c => c))
        {
            double p = (double)group.Count() / value.Length;
            entropy -= p * Math.Log2(p);
        }
        return entropy >= 3.5;
    }

    /// <summary>Where detections overlap, keeps the more certain one (then the longer one).</summary>
    private static List<PiiMatch> KeepMostCertain(List<PiiMatch> found)
    {
        var kept = new List<PiiMatch>();
        // Greedy selection: the most confident match goes first, then the longest, then the
        // earliest. A match is dropped if it overlaps any match already kept. This costs O(n²)
        // over the matches.
        foreach (var match in found.OrderByDescending(m => m.Confidence).ThenByDescending(m => m.Length).ThenBy(m => m.Start))
        {
            if (!kept.Any(k => k.Start < match.End && match.Start < k.End))
                kept.Add(match);
        }
        // Returned in text order, whatever order the selection used.
        kept.Sort((a, b) => a.Start.CompareTo(b.Start));
        return kept;
    }

    private static PiiMatch Make(PiiKind kind, Match m, PiiConfidence confidence, string reason) =>
        Make(kind, m.Index, m.Value, confidence, reason);

    private static PiiMatch Make(PiiKind kind, int start, string value, PiiConfidence confidence, string reason) => new()
    {
        Kind = kind,
        Text = value,
        Start = start,
        Length = value.Length,
        Confidence = confidence,
        Reason = reason,
    };
}
