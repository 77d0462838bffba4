/*
 * Holds one recipient's address and display name, both fixed at construction, and formats them as
 * text.
 */
#region Using

using System;
using SelraNia.EmailGateway.Logic.Errors;

#endregion

namespace SelraNia.EmailGateway.Logic.Email {
    /// <summary>
    /// Container for email recipient
    /// </summary>
    public class RecipientInfo {
        private const string stringFormat = "{0} [{1}]";

        private readonly string email;
        private readonly string name;

        #region Ctor
        /// <summary>
        /// Passes string.Empty rather than null for the name, so ToString can read name.Length
        /// directly.
        /// </summary>
        public RecipientInfo(string email)
            : this(email, string.Empty) {
        }

        public RecipientInfo(string email, string name) {
            ExceptionHelper.ThrowIfArgumentNullOrEmpty(email, "email");
            ExceptionHelper.ThrowIfArgumentNull(name, "name");

            this.email = email;
            this.name = name;
        }
        #endregion

        #region Properties

        public string Email {
            get { return email; }
        }

        public string Name {
            get { return name; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates a string representing a recipient
        /// </summary>
        public override string ToString() {
            // For example, email "x" with name "N" gives "N [x]", while an empty name returns the
            // email alone.
            string ret = email;

            if (name.Length > 0)
                ret = String.Format(stringFormat, name, email);
            return ret;
        }
        #endregion
    }
}
