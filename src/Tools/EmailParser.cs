using System.Collections.Generic;
using System;

namespace SelraNia.EmailGateway.Logic.Tools
{
  /*
   * Class: EmailParser
   * 
   * A static class that parses a comma separated series of email names and addresses
   * into a list of strings.
   */
  public class EmailParser
  {
    /*
     * Function: Parse
     * 
     * Converts a series of email names and addresses string representation into a list of strings.
     * 
     * Parameters:
     * 
     *   text - A formatted string that is to be converted.
     *   separator - char used to separate entries in the list.
     * 
     * Returns:
     *  
     *   List of strings that may represent email names or addresses.
     */
    public static List<String> Parse(String text, char separator)
    {
      if (text == null)
      {
        throw new ArgumentNullException("text");
      }
      List<int> boundaries = new List<int>();
      bool foundAddress = false;
      boundaries.Add(0);
      for (int currentIndex = 0; currentIndex < text.Length; currentIndex ++)
      {
        if (text[currentIndex] == separator && foundAddress)
        {
          boundaries.Add(currentIndex);
          foundAddress = false;
        }

        if (text[currentIndex] == '@')
        {
          foundAddress = true;
        }
      }

      // Empty text yields one empty entry, and a trailing separator after an address adds an empty
      // entry.
      boundaries.Add(text.Length);

      List<String> result = new List<string>();

      for (int currentIndex = 0; currentIndex < boundaries.Count - 1; currentIndex++)
      {
        String currentEntry = text.Substring(boundaries[currentIndex], boundaries[currentIndex + 1] - boundaries[currentIndex]);
        // Every entry but the first begins at its separator, which this removes.
        currentEntry = currentEntry.Trim(new char[] { separator, ' ' });
        result.Add(currentEntry);
      }

      return result;
    }
  }
}
