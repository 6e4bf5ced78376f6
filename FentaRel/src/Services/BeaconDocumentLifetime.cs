/*
 * Hands out a random token that stays the same while the caller keeps presenting a valid document
 * that the caller-supplied check calls the same, and issues a new token when the document changes
 * or the stored one stops validating. An exception from either delegate counts as invalid or
 * different. Read on a null or invalid document clears the stored state before it throws.
 */
using System;

namespace FentaRel.Services
{
    // UI-owned state for the currently open model. Tokens are scoped to one
    // document and never become persistent identities.
    internal sealed class BeaconDocumentLifetime<T> where T : class
    {
        private readonly Func<T, bool> _valid;
        private readonly Func<T, T, bool> _same;
        private T _document;
        private string _token;

        internal BeaconDocumentLifetime(Func<T, bool> valid, Func<T, T, bool> same)
        {
            _valid = valid;
            _same = same;
        }

        internal string Read(T current)
        {
            if (current == null || !IsValid(current))
            {
                _document = null;
                _token = null;
                throw new InvalidOperationException(
                    "Open the issue's original model and refresh Beacon Issues.");
            }

            bool reuse = false;
            try
            {
                reuse = _document != null && IsValid(_document) &&
                        _same(_document, current);
            }
            catch
            {
            }

            if (!reuse)
            {
                // The "N" format gives 32 hex digits without hyphens.
                _token = Guid.NewGuid().ToString("N");
            }

            _document = current;
            return _token;
        }

        private bool IsValid(T value)
        {
            try { return _valid(value); } catch { return false; }
        }
    }
}
