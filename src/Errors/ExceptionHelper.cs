/*
 * Static argument guards that each throw ArgumentException carrying the given parameter name when
 * a value breaks their rule, and otherwise return silently. The combined guards call the single
 * checks in order, so the first failing rule decides the message.
 */
using System;
using System.Collections;

namespace SelraNia.EmailGateway.Logic.Errors
{
    public sealed class ExceptionHelper
    {
        public static void ThrowIfArgumentNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentException("Argument can't be null.", name);
            }
        }

        /// <summary>
        /// Expects a non-null string, since a null value fails on Length before any check; callers
        /// that may pass null use ThrowIfArgumentNullOrEmpty.
        /// </summary>
        public static void ThrowIfArgumentEmpty(string value, string name)
        {
            if (value.Length == 0)
            {
                throw new ArgumentException("Argument can't be empty.", name);
            }
        }

        public static void ThrowIfArgumentNullOrEmpty(string value, string name)
        {
            ThrowIfArgumentNull(value, name);
            ThrowIfArgumentEmpty(value, name);
        }

        public static void ThrowIfArgumentZero(double value, string name)
        {
            if (value == 0)
            {
                throw new ArgumentException("Argument can't be zero.", name);
            }
        }

        public static void ThrowIfArgumentNegative(double value, string name)
        {
            if (value < 0)
            {
                throw new ArgumentException("Argument can't be negative.", name);
            }
        }

        public static void ThrowIfArgumentZeroOrNegative(double value, string name)
        {
            // Zero is tested first, so 0 reports "can't be zero" and -3 reports the negative
            // message.
            ThrowIfArgumentZero(value, name);
            ThrowIfArgumentNegative(value, name);
        }

        public static void ThrowIfArgumentPositive(double value, string name)
        {
            if (value > 0)
            {
                throw new ArgumentException("Argument can't be posistive.", name);
            }
        }

        public static void ThrowIfArgumentZeroOrPositive(double value, string name)
        {
            ThrowIfArgumentZero(value, name);
            ThrowIfArgumentPositive(value, name);
        }

        public static void ThrowIfArgumentEmpty(IEnumerable value, string name)
        {
            // Only the first element is pulled, so the cost stays constant however long the
            // sequence is; the enumerator is disposed when it supports that.
            IEnumerator enumerator = value.GetEnumerator();
            bool isEmpty = !enumerator.MoveNext();

            (enumerator as IDisposable)?.Dispose();

            if (isEmpty)
            {
                throw new ArgumentException("Argument can't be empty.", name);
            }
        }
        
        /// <summary>
        /// For an argument whose static type is string, overload resolution picks the string
        /// versions instead of these.
        /// </summary>
        public static void ThrowIfArgumentNullOrEmpty(IEnumerable value, string name)
        {
            ThrowIfArgumentNull(value, name);
            ThrowIfArgumentEmpty(value, name);
        }
    }
}
