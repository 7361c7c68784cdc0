namespace PeltaNo.Sky.Presentation.Utility
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using NLog;

    /// <summary>
    /// A utility class that wraps a navigation event used to parse text in the chat messages
    /// </summary>
    public static class NavigationService
    {
        #region Constants

        // Available protocols on the system, ordered alphabetically.
        private static readonly string[] _protocols = new[] { "ftp://", "ftps://", "http://", "https://" };

        #endregion // Constants

        #region Fields

        /// <summary>
        /// Hyperlinks are built in this order: explicit mailto links first, then web and FTP
        /// addresses, then bare e-mail addresses. Each later pass copies the hyperlinks made by
        /// earlier passes and only scans the plain runs.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetLogger(typeof(NavigationService).Name);

        // Email without Scheme - Used as an email fallback.
        private static readonly Regex _emailAnywhereRegex = new Regex(
                  @"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,4}\b",
                  RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Octets
        private static readonly Regex _octetRegex = new Regex(
                  "\\G(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)",
                  RegexOptions.Compiled);

        // Octets without an anchor.
        private static readonly Regex _octetAnywhereRegex = new Regex(
                  "(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)",
                  RegexOptions.Compiled);

        // User information
        private static readonly Regex _usernamePasswordRegex = new Regex(
                  @"\G(?:\w+:\w+@)",
                  RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Without \G this would search ahead; the anchor forces a domain to start right where the
        /// protocol or user information ended.
        /// </summary>
        private static readonly Regex _domainRegex = new Regex(
                  @"\G" +
                  "(?#Subdomains)(?:(?:[-\\w]+\\.)+" +
                  "(?#TopLevel Domains)(?:com|org|net|gov|mil|biz|info|mobi|name|aero|jobs|museum|travel|[a-z]{2}))",
                  RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // A domain without an anchor.
        private static readonly Regex _domainAnywhereRegex = new Regex(
                  "" +
                        "(?#Subdomains)(?:(?:[-\\w]+\\.)+" +
                        "(?#TopLevel Domains)(?:com|org|net|gov|mil|biz|info|mobi|name|aero|jobs|museum|travel|[a-z]{2}))",
                  RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Port Numbers
        // The port number is always denoted with a leading colon
        private static readonly Regex _portRegex = new Regex(
                  @"\G(?::[\d]{1,5})?",
                  RegexOptions.Compiled);

        // Has quire path and level directories.
        // Escaped characters, like spaces, are denoted with a percent symbol, followed by two hex digits (0-9, A-F).
        private static readonly Regex _pathRegex = new Regex(
                  @"\G(?:(?:(?:/(?:[-\w~!$+|.,=]|%[a-f\d]{2})+)+|/)+)?",
                  RegexOptions.IgnoreCase | RegexOptions.Compiled);
 
        // Query Parameters
        // They start with a leading "?", the user information and vaules are both allowed to use escaped characters.
        private static readonly Regex _queryRegex = new Regex(
                  @"\G(?:(?:\?(?:[-\w~!$+|.,*:]|%[a-f\d{2}])+=(?:[-\w~!$+|.,*:=]|%[a-f\d]{2})*)(?:&(?:[-\w~!$+|.,*:]|%[a-f\d{2}])+=(?:[-\w~!$+|.,*:=]|%[a-f\d]{2})*)*)*",
                  RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Anchor
        // Anchor is always allowed to use escaped characters described above.
        private static readonly Regex _anchorRegex = new Regex(
                  @"\G(?:#(?:[-\w~!$+|.,*:=]|%[a-f\d]{2})*)",
                  RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Captures each "?name=value" or "&amp;name=value" pair in a mailto link, so ParseMailTos
        /// can tell whether a trailing period belongs to a subject or body value.
        /// </summary>
        private static readonly Regex _mailToQueryAnywhereRegex = new Regex(
                  @"(\?|\&)([^=]+)\=([^&]+)",
                  RegexOptions.IgnoreCase | RegexOptions.Compiled);

        #endregion // Fields

        #region Attached Dependency Properties

        /// <summary>
        /// Dependency property denoting which chat message to parse
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
                  "Text",
                  typeof(string),
                  typeof(NavigationService),
                  new PropertyMetadata(null, OnTextChanged));

        #endregion // Attached Dependency Properties
        
        #region Public Methods

        public static string GetText(DependencyObject d)
        {
            return d.GetValue(TextProperty) as string;
        }

        public static void SetText(DependencyObject d, string value)
        {
            d.SetValue(TextProperty, value);
        }

        #endregion // Public Methods

        #region Methods

        /// <summary>
        /// Only Paragraph, TextBlock and Span are handled; any other element is left unchanged.
        /// </summary>
        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var newText = e.NewValue as string;

            InlineCollection inlines;

            if (d is Paragraph)
            {
                inlines = ((Paragraph)d).Inlines;
            }
            else if (d is TextBlock)
            {
                inlines = ((TextBlock)d).Inlines;
            }
            else if (d is Span)
            {
                inlines = ((Span)d).Inlines;
            }
            else
            {
                // The old inlines are cleared before the new ones are added, so each change of the
                // text replaces the content instead of adding to it.
                return;
            }

            // Clear any current processing on newly bound strings.
            inlines.Clear();

            // Iterate through the processed text and add menu styling for Hyperlinks
            foreach (var item in ProcessText(newText))
            {
                var hyperlink = item as Hyperlink;

                if (hyperlink != null)
                {
                    // The handler is attached to each new hyperlink because Hyperlink inside a
                    // TextBlock or document does not navigate on its own outside a navigation
                    // host.
                    hyperlink.Click += OnUrlClick;
                }

                inlines.Add(item);
            }

        }

        private static void OnUrlClick(object sender, RoutedEventArgs e)
        {
            var hyperlink = (Hyperlink)sender;

            try
            {
                // Process.Start hands the URI to the shell's default handler for its scheme, such
                // as the browser or the mail client.
                Process.Start(new ProcessStartInfo(hyperlink.NavigateUri.ToString()) { UseShellExecute = true });
            }
            catch (Exception x)
            {
                // Failures are only logged, so a bad link does not crash the chat view.
                _logger.Warn("Unable to open URL from chat message hyperlink for '{0}', error='{1}'", hyperlink.NavigateUri, x.Message);
            }
        }

        /// <summary>
        /// Searches the text for any URLs within a given textblock and designates them as hyperlinks that launch web browsers when clicked
        /// </summary>
        /// <param name="originalText">Text to parse</param>
        /// <returns>A list of inlines, or processesed strings and Hyperlink items in which hyperlinks were found</returns>
        public static List<Inline> ProcessText(string originalText)
        {
            // The whole text starts as a single run; a null text gives an empty one.
            List<Inline> inlines = new List<Inline>
                                       {
                                           new Run(originalText)
                                       };

            // If no '.' then can't contain an email address or URL anchor
            if (originalText != null && originalText.Contains("."))
            {
                // Parse email Tos
                List<Inline> withMailTos = new List<Inline>();

                foreach (Inline inline in inlines)
                {
                    NavigationService.ParseMailTos(inline, withMailTos);
                }

                // Parse URLs
                inlines = withMailTos;

                List<Inline> withUrls = new List<Inline>();

                foreach (Inline inline in inlines)
                {
                    NavigationService.ParseUrls(inline, withUrls);
                }
                
                inlines = withUrls;

                // Parse email addresses
                List<Inline> withEmails = new List<Inline>();

                foreach (Inline inline in inlines)
                {
                    ParseEmails(inline, withEmails);
                }

                return withEmails;
            }
            else
            {
                return inlines;
            }
        }

        /// <summary>
        /// Splits one plain run around bare e-mail addresses; hyperlinks from earlier passes are
        /// copied through unchanged.
        /// </summary>
        private static void ParseEmails(Inline inline, List<Inline> tempList)
        {
            if (inline is Hyperlink)
            {
                tempList.Add(inline);

                return;
            }

            string text = new TextRange(inline.ContentStart, inline.ContentEnd).Text;

            int textIndex = 0;

            foreach (Match match in _emailAnywhereRegex.Matches(text))
            {
                Uri navigateUri;

                // Append email with mailto
                if (Uri.TryCreate(string.Format("mailto:{0}", match.Value), UriKind.Absolute, out navigateUri))
                {
                    // Text between the previous match and this one is kept as plain text.
                    if (textIndex < match.Index)
                    {
                        tempList.Add(new Run(text.Substring(textIndex, match.Index - textIndex)));
                    }

                    Hyperlink hyperlink = new Hyperlink(new Run(match.Value))
                    {
                        NavigateUri = navigateUri,
                    };

                    tempList.Add(hyperlink);
                }
                else
                {
                    // When the mailto URI cannot be built, the skipped text and the address are
                    // both kept as plain text, so no characters are lost.
                    tempList.Add(new Run(text.Substring(textIndex, (match.Index + match.Length) - textIndex)));

                    _logger.Error("Interpreted text as Uri but Uri creation failed, text = '{0}'", match.Value);
                }

                textIndex = match.Index + match.Length;
            }

            if (textIndex < text.Length)
            {
                tempList.Add(new Run(text.Substring(textIndex, text.Length - textIndex)));
            }
        }

        /// <summary>
        /// Splits one plain run into text and web or FTP hyperlinks, one address for each pass
        /// through the loop.
        /// </summary>
        private static void ParseUrls(Inline inline, List<Inline> tempList)
        {
            if (inline is Hyperlink)
            {
                tempList.Add(inline);

                return;
            }

            string text = new TextRange(inline.ContentStart, inline.ContentEnd).Text;

            int lastTextIndex = 0;

            int textIndex = 0;

            int firstMatchStartIndex = -1;

            // Each pass starts at textIndex and either emits a hyperlink and moves lastTextIndex
            // forward, or breaks when no address remains.
            while (textIndex < text.Length)
            {
                string protocol = null;
                string userInfo = null;
                string octet = null;
                string domain = null;
                string port = null;
                string path = null;
                string query = null;
                string anchor = null;

                // This is the definitive method for stating we have had some level of successful match and then can perform
                // a concatenation back into a string to then later attempt to turn into a working Uri.
                bool anchoredDomainFound = false;

                // ParseProtocol searches ahead rather than at textIndex, so the protocol found may
                // lie anywhere later in the text, but not after a bare domain or octet.
                protocol = ParseProtocol(text, ref textIndex, ref firstMatchStartIndex);
                
                Match match = _usernamePasswordRegex.Match(text, textIndex);

                if (IsSuccessful(match))
                {
                    userInfo = match.Value;

                    if (firstMatchStartIndex == -1)
                    {
                        firstMatchStartIndex = match.Index;
                    }

                    textIndex = match.Index + match.Length;
                }

                if (textIndex < text.Length)
                {
                    // Check for octet or domain, depending on whether a protocol was found.
                    if ((protocol != null) || userInfo != null)
                    {
                        match = _octetRegex.Match(text, textIndex);

                        if (IsSuccessful(match))
                        {
                            octet = match.Value;

                            if (firstMatchStartIndex == -1)
                            {
                                firstMatchStartIndex = match.Index;
                            }

                            textIndex = match.Index + match.Length;
                        }
                        else
                        {
                            match = _domainRegex.Match(text, textIndex);

                            if (IsSuccessful(match))
                            {
                                if (firstMatchStartIndex == -1)
                                {
                                    firstMatchStartIndex = match.Index;
                                }

                                textIndex = match.Index + match.Length;
                                domain = match.Value;
                            }
                        }
                    }
                    else
                    {
                        // Attempt to find an octet or domain anywhere in the given text.
                        int firstOctetFoundStartIndex = -1;
                        string octetFound = null;

                        match = _octetAnywhereRegex.Match(text, textIndex);

                        if (IsSuccessful(match))
                        {
                            firstOctetFoundStartIndex = match.Index;
                            octetFound = match.Value;
                        }

                        int firstDomainFoundStartIndex = -1;
                        string domainFound = null;

                        match = _domainAnywhereRegex.Match(text, textIndex);

                        if (IsSuccessful(match))
                        {
                            Match email = _emailAnywhereRegex.Match(text, textIndex);

                            // A domain right after "@" is the host part of an e-mail address; it
                            // is skipped and left for ParseEmails.
                            if (match.Index > 0 && text[match.Index - 1] == '@')
                            {
                                textIndex = match.Index + match.Length;
                                anchoredDomainFound = true;
                            }
                            else if (email.Success && email.Index <= match.Index && match.Index < email.Index + email.Length)
                            {
                                // A domain in the user name of an e-mail address: the whole
                                // address is skipped and left for ParseEmails.
                                textIndex = email.Index + email.Length;
                                anchoredDomainFound = true;
                            }
                            else
                            {
                                firstDomainFoundStartIndex = match.Index;
                                textIndex = match.Index + match.Length;
                                domainFound = match.Value;
                            }
                        }

                        if ((firstOctetFoundStartIndex != -1) &&
                            (firstDomainFoundStartIndex != -1))
                        {
                            // Find out which was found first.
                            if (firstOctetFoundStartIndex < firstDomainFoundStartIndex)
                            {
                                firstMatchStartIndex = firstOctetFoundStartIndex;
                                octet = octetFound;
                                textIndex = firstOctetFoundStartIndex + octet.Length;
                            }
                            else
                            {
                                firstMatchStartIndex = firstDomainFoundStartIndex;
                                domain = domainFound;
                                textIndex = firstDomainFoundStartIndex + domain.Length;
                            }
                        }
                        else if (firstOctetFoundStartIndex != -1)
                        {
                            firstMatchStartIndex = firstOctetFoundStartIndex;
                            octet = octetFound;
                            textIndex = firstOctetFoundStartIndex + octet.Length;
                        }
                        else if (firstDomainFoundStartIndex != -1)
                        {
                            firstMatchStartIndex = firstDomainFoundStartIndex;
                            domain = domainFound;
                            textIndex = firstDomainFoundStartIndex + domain.Length;
                        }
                    }
                }

                // Address is either a domain or an octet.
                string address;

                if (null != domain)
                {
                    address = domain;
                }
                else if (null != octet)
                {
                    address = octet;
                }
                else
                {
                    // After skipping an e-mail domain the loop retries from the new position
                    // instead of ending.
                    if(anchoredDomainFound)
                      continue;

                    // No address found so end the match here.
                    textIndex = text.Length;

                    break;
                }

                // Check for a port.
                if (textIndex < text.Length)
                {
                    // The port, path, query and anchor regexes all use \G and can match empty
                    // text; IsSuccessful ignores empty matches so textIndex moves only on real
                    // content.
                    match = _portRegex.Match(text, textIndex);

                    if (IsSuccessful(match))
                    {
                        port = match.Value;
                        textIndex = match.Index + match.Length;
                    }
                }

                // Check for a path.
                if (textIndex < text.Length)
                {
                    match = _pathRegex.Match(text, textIndex);

                    if (IsSuccessful(match))
                    {
                        path = match.Value;
                        textIndex = match.Index + match.Length;
                    }
                }

                // Check for a query since a path is not required for a query string to exist.
                if (textIndex < text.Length)
                {
                    // The anchor is looked for after the query, whether or not one is found.
                    match = _queryRegex.Match(text, textIndex);

                    if (IsSuccessful(match))
                    {
                        query = match.Value;
                        textIndex = match.Index + match.Length;
                    }

                    // Check for anchor.
                    if (textIndex < text.Length)
                    {
                        match = _anchorRegex.Match(text, textIndex);

                        if (IsSuccessful(match))
                        {
                            anchor = match.Value;
                            textIndex = match.Index + match.Length;
                        }
                    }
                }

                // Concatenate the matches.
                string concatenatedMatches = protocol + userInfo + address + port + path + query + anchor;

                // Try to add as a valid URI.
                string navigateUriString = concatenatedMatches;

                if (protocol == null)
                {
                    navigateUriString = "http://" + concatenatedMatches;
                }

                Uri navigateUri;

                if (Uri.TryCreate(navigateUriString, UriKind.Absolute, out navigateUri))
                {
                    // Add the text preceding the newly created Hyperlink.
                    if (lastTextIndex < firstMatchStartIndex)
                    {
                        // firstMatchStartIndex marks where the protocol or host began, so the
                        // plain text before it is emitted before the hyperlink.
                        tempList.Add(new Run(text.Substring(lastTextIndex, firstMatchStartIndex - lastTextIndex)));
                    }

                    Hyperlink hyperlink = new Hyperlink(new Run(concatenatedMatches))
                    {
                        NavigateUri = navigateUri,
                    };

                    tempList.Add(hyperlink);
                }
                else
                {
                    // When the URI cannot be built, the matched text is kept as plain text from
                    // lastTextIndex up to textIndex.
                    tempList.Add(new Run(text.Substring(lastTextIndex, textIndex - lastTextIndex)));

                    _logger.Error("Interpreted text as Uri but Uri creation failed, text = '{0}'", concatenatedMatches);
                }

                lastTextIndex = textIndex;
            }

            // Add remaining text after last hyperlink.
            if (lastTextIndex < text.Length)
            {
                tempList.Add(new Run(text.Substring(lastTextIndex, text.Length - lastTextIndex)));
            }
        }

        /// <summary>
        /// Returns the protocol that occurs earliest at or after index, sets matchStart to where it
        /// begins and moves index past it. It returns null and leaves both unchanged when none
        /// occurs, or when a bare domain or octet occurs before it.
        /// </summary>
        private static string ParseProtocol(string text, ref int index, ref int matchStart)
        {
            // Check for any of the available protocols on the index.
            Tuple<int, string> bestMatch = null;

            // Get the first index of a given protocol.
            foreach (string protocol in _protocols)
            {
                var protocolIndex = text.IndexOf(protocol, index, StringComparison.InvariantCultureIgnoreCase);

                if (protocolIndex >= 0)
                {
                    // Favor an earlier occurance to a later occurrence.
                    if (bestMatch == null || protocolIndex < bestMatch.Item1)
                    {
                        bestMatch = new Tuple<int, string>(protocolIndex, protocol);
                    }
                }
            }

            Match domain = _domainAnywhereRegex.Match(text, index);
            Match octet = _octetAnywhereRegex.Match(text, index);

            if (bestMatch == null || (domain.Success && domain.Index < bestMatch.Item1) || (octet.Success && octet.Index < bestMatch.Item1))
            {
                return null;
            }

            matchStart = bestMatch.Item1;
            index = matchStart + bestMatch.Item2.Length;

            return bestMatch.Item2;
        }

        /// <summary>
        /// Turns each "mailto:" run of text, up to the next space, into a hyperlink; all other text
        /// stays as plain runs.
        /// </summary>
        private static void ParseMailTos(Inline inline, ICollection<Inline> tempList)
        {
            string text = new TextRange(inline.ContentStart, inline.ContentEnd).Text;

            int textIndex = 0;

            int lastTextIndex = 0;

            const string MailToText = "mailto:";

            int mailToTextLength = MailToText.Length;

            while (textIndex < text.Length)
            {
                int anchorIndex = text.IndexOf(MailToText, textIndex, StringComparison.InvariantCultureIgnoreCase);

                if (anchorIndex != -1)
                {
                    // Only a space ends the link, so a tab or line break stays inside it.
                    int endIndex = text.IndexOf(' ', anchorIndex);

                    int mailToEndIndex = endIndex != -1 ? endIndex : text.Length;

                    var emailToString = text.Substring(anchorIndex, mailToEndIndex - anchorIndex);

                    if (emailToString[emailToString.Length - 1] == '.')
                    {
                        // ending with '.' could be part of a RFC mailTo or end of the sentence so check if it is followed by Subject or Body
                        var matches = _mailToQueryAnywhereRegex.Matches(emailToString);
                        if (matches.Count > 0)
                        {
                            var last = matches[matches.Count - 1];

                            // Skips the leading "?" or "&" so the parameter name can be checked
                            // with StartsWith.
                            var paramName = last.Value.Substring(1, last.Length - 1).ToLower();

                            if (!paramName.StartsWith("subject") && !paramName.StartsWith("body"))
                            {
                                emailToString = emailToString.Substring(0, emailToString.Length - 1);
                            }
                        }
                        else
                        {
                            emailToString = emailToString.Substring(0, emailToString.Length - 1);
                        }
                    }

                    // A bare "mailto:" or a doubled "mailto:mailto:" is passed over as plain text,
                    // and the search goes on after the first prefix.
                    if (emailToString.StartsWith("mailto:mailto:", StringComparison.InvariantCultureIgnoreCase) || emailToString.Length == mailToTextLength)
                    {
                        // Don't create invalid URI with text just 'mailto:'
                        textIndex = anchorIndex + mailToTextLength;

                        if (lastTextIndex < textIndex)
                        { 
                            tempList.Add(new Run(text.Substring(lastTextIndex, textIndex - lastTextIndex)));
                            lastTextIndex = textIndex;
                        }
                    } 
                    else
                    {
                        Uri uri = null;

                        if (Uri.TryCreate(emailToString, UriKind.Absolute, out uri))
                        {
                            try
                            {
                                // ToString is called only to test it; a URI whose ToString throws
                                // is dropped as if it were invalid.
                                uri.ToString();
                            }
                            catch (Exception)
                            {
                                uri = null;
                            }
                        }

                        if (uri != null)
                        {
                            if (lastTextIndex < anchorIndex)
                            {
                                tempList.Add(new Run(text.Substring(lastTextIndex, anchorIndex - lastTextIndex)));
                            }

                            var hyperlink = new Hyperlink(new Run(emailToString))
                                                {
                                                    NavigateUri = uri,
                                                };

                            tempList.Add(hyperlink);

                            textIndex = anchorIndex + emailToString.Length;
                            lastTextIndex = textIndex;
                        }
                        else
                        {
                            // An invalid mailto link is skipped without emitting text, and the
                            // search goes on after the prefix; the text is still copied later from
                            // lastTextIndex.
                            textIndex = anchorIndex + mailToTextLength;
                        }
                    }
                }
                else
                {
                    // When no further "mailto:" is found, all remaining text from lastTextIndex is
                    // emitted as one run.
                    if (lastTextIndex < text.Length)
                    {
                        tempList.Add(new Run(text.Substring(lastTextIndex, text.Length - lastTextIndex)));
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// A match of zero length counts as failure, because the optional regexes with \G match
        /// empty text at any position.
        /// </summary>
        private static bool IsSuccessful(Match match)
        {
            return match.Success && (match.Value.Length > 0);
        }

        #endregion // Methods
    }
}
