/*
 * Declares GridMode, a two-member enum with the values Auto and Fixed.
 */
using System.Windows.Forms;
using System.Xml.Serialization;

namespace MxScout.Core
{
    public enum GridMode { Auto, Fixed }
}
