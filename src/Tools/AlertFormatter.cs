using System;
using System.Text;
using SelraNia.Common.Entities;
using SelraNia.EmailGateway.Logic.Email;
using SelraNia.EmailGateway.Logic.Errors;
using SelraNia.EmailGateway.Logic.Properties;
using SelraNia.Common.Logging;
using System.Globalization;

namespace SelraNia.EmailGateway.Logic.Tools
{
  /* Class: AlertFormatter
   * 
   * A static helper class used to format identification strings and 
   * message body content.
   */
  internal sealed class AlertFormatter
  {
    /*
     * String: unknownSender
     * 
     * Constant for an unknown email sender.
     */
    private const String unknownSender = "Unknown";

    /*
     * Field: culture
     * 
     * A static field for the CultureInfo object for the system' default culture setting.
     */
    private static readonly CultureInfo culture = getSystemCulture();

    /*
     * Function: CreateSubject
     * 
     * Formats a subject for a failure notification.
     *
     * Generates a subject from the appropriate subject template in
     * resource file, by replacing the place holder constants of
     * LINK, SENDER and SUBJECT, with their respective actual values.
     *
     * Designed to be uniform when sent to the various entities,
     * which are the <AlertTarget.Admin>, the original <AlertTarget.Sender>
     * and the document <AlertTarget.Creator>.
     *
     * (start code)
     * AlertFormatter.CreateSubject(link, item, info, AlertTarget.Admin);
     * (end code)
     *
     * Parameters:
     *
     *   link   - url building block for referencing the document.
     *   item   - <Doc> object holding the document attributes.
     *   info   - <IEmailInfo> object for the original email.
     *   target - <AlertTarget> enum describing target kind.
     *
     * Returns:
     *
     *   A string that will be the notification's subject.
     * 
     * Exceptions:
     * 
     * <ArgumentNullException>
     */
    public static String CreateSubject(String link, Doc item,
      IEmailInfo info, AlertTarget target)
    {
      // Only info is checked here. A null item makes createText fall back to the email's own
      // subject, and a null link passes through unchecked; StringBuilder.Replace then removes the
      // token.
      ExceptionHelper.ThrowIfArgumentNull(info, "info");

      String subjectText;

      switch (target)
      {
        case AlertTarget.Admin:
          // GetString falls back to the neutral resources when this culture has no entry. A name
          // missing everywhere yields null, which createText turns into an empty result.
          subjectText = Resources.ResourceManager.GetString("AdminErrorSubject", culture);
          break;
        case AlertTarget.Sender:
          subjectText = Resources.ResourceManager.GetString("SenderErrorSubject", culture);
          break;
        case AlertTarget.Creator:
          subjectText = Resources.ResourceManager.GetString("CreatorErrorSubject", culture);
          break;
        default:
          // Reached only for values outside the three known members, such as an integer cast to
          // AlertTarget. A new member needs a template here and in CreateMessage.
          throw new NotImplementedException(
            String.Format("'{0}' isn't implemented.", target));
      }

      return createText(subjectText, link, item, info);
    }

    /*
     * Function: CreateMessage
     * 
     * Formats a message body for a failure notification.
     *
     * Generates a message body from the appropriate template in
     * resource file, by replacing the place holder constants of
     * LINK, SENDER AND SUBJECT, with their respective values.
     *
     * Designed to be uniform when sent to the various entities,
     * which are the <AlertTarget.Admin>, the original <AlertTarget.Sender>
     * and the document <AlertTarget.Creator>.
     *
     * (start code)
     * AlertFormatter.CreateMessage(link, item, info, AlertTarget.Admin);
     * (end code)
     *
     * Parameters:
     *
     *   Link -       url building block for referencing the document.
     *   Item -        Doc object holding the document attributes.
     *   Info -      IEmailInfo object for the original email.
     *   Target -       AlertTarget enum describing target kind.
     *
     * Returns:
     *
     *   A string that will be the notification's message body.
     * 
     * Exceptions:
     * 
     * <ArgumentNullException>
     */
    public static String CreateMessage(String link, Doc item,
      IEmailInfo info, AlertTarget target)
    {
      ExceptionHelper.ThrowIfArgumentNull(info, "info");

      String messageText;

      switch (target)
      {
        case AlertTarget.Admin:
          messageText = Resources.ResourceManager.GetString("AdminErrorMessage", culture);
          break;
        case AlertTarget.Sender:
          messageText = Resources.ResourceManager.GetString("SenderErrorMessage", culture);
          break;
        case AlertTarget.Creator:
          messageText = Resources.ResourceManager.GetString("CreatorErrorMessage", culture);
          break;
        default:
          // Keep these cases in step with CreateSubject so every target gets both a subject and a
          // body.
          throw new NotImplementedException(
            String.Format("'{0}' isn't implemented.", target));
      }

      return createText(messageText, link, item, info);
    }

    /*
     * Function: createText
     * 
     * Formats a text body for a failure notification.
     *
     * Generates a body from the appropriate template string,
     * by replacing the place holder constants of LINK, SENDER AND
     * SUBJECT, with their respective values.
     *
     * (start code)
     * createText(template, link, item, info);
     * (end code)
     *
     * Parameters:
     *
     *   template -    string used to generate text.
     *   Link -       url building block for referencing the document.
     *   Item -        Doc object holding the document attributes.
     *   Info -      IEmailInfo object for the original email.
     *
     * Returns:
     *
     *   A string that will be the notification's text body, with the
     *   relevant substitutions from the template.
     */
    private static String createText(String template, String link, Doc item, IEmailInfo info)
    {
      // A null template from a missing resource leaves the builder empty, so every replacement
      // does nothing and an empty string is returned.
      var text = new StringBuilder(template);
      // Replacements run in order over the text built so far, so a value that contains a later
      // token is expanded too. For example, a link holding "[SENDER]" gets the sender. Subject
      // goes last so text taken from an email subject is never expanded.
      text.Replace(PlaceHolders.Link, link);
      text.Replace(PlaceHolders.Sender, retreiveSender(info));
      // With no document, the email's NonEmptySubject stands in for the document subject.
      text.Replace(PlaceHolders.Subject, item == null ? info.NonEmptySubject : item.Subject);
      return text.ToString();
    }

    /*
     * Function: retreiveSender
     * 
     * Returns the sender of an email. Currently handles only the
     * standard email message; other variants cannot
     * return a sender.
     * 
     * Parameters:
     * 
     *   info - An IEmailInfo object representing the email.
     * 
     * Returns:
     * 
     *   Sender of the email, or unknown if cannot retrieve.
     */
    private static String retreiveSender(IEmailInfo info)
    {
      // Only EmailMessage exposes From. Any other IEmailInfo implementation reports "Unknown".
      var normalInfo = info as EmailMessage;
      if (normalInfo != null)
        return normalInfo.From.ToString();

      return unknownSender;
    }

    /*
     * Type: PlaceHolders
     *
     * A class containing the string constants for the
     * place holders.
     */
    public sealed class PlaceHolders
    {
      /*
       * String: Link
       * 
       * Placeholder for the link of the item.
       */
      public const String Link = "[LINK]";

      /*
       * String: Sender
       * 
       * Placeholder for the email sender.
       */
      public const String Sender = "[SENDER]";

      /*
       * String: Subject
       * 
       * Placeholder for subject of the item.
       */
      public const String Subject = "[SUBJECT]";
    }

    /*
     * Function: getSystemCulture
     * 
     * Retrieves the CultureInfo for the system's default language.
     * 
     * Returns:
     * 
     *   A CultureInfo object for the system default language.
     *   
     * Remarks:
     * 
     *   Currently retrieves the culture of the default user
     *   with the UId=0. If can't retrieve
     *   CultureInfo by any means, returns InvariantCulture.
     */
    private static CultureInfo getSystemCulture()
    {
      // Seeded with the invariant culture so any failure below still leaves a usable value.
      var defaultCulture = CultureInfo.InvariantCulture;
      try
      {
        // Principal 0 supplies the culture through its Interface value. A missing or unrecognised
        // value makes this line throw, and that is caught below.
        defaultCulture = new CultureInfo(PrincipalCache.GetPrincipal(0L).Interface);
      }
      catch (Exception ex)
      {
        // Logged and swallowed because this runs from the static field initializer. An escaping
        // exception would surface as TypeInitializationException and make every later call on the
        // class fail. The lookup runs once per process, so later changes to principal 0 are not
        // seen.
        LogTool.Instance.Warn("Failed to get default system language.", ex);
      }
      return defaultCulture;
    }
  }
}
