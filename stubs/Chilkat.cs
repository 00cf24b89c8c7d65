// Stand-in for the Chilkat library (not served): whatsapp.cs names the namespace and uses none of its members.
namespace Chilkat { }
