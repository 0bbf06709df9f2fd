/*
 * Prompt modes for a device; NotPrompt is an alias sharing None's value.
 */
using System.Xml.Xsl;
using System.Xml.Serialization;

namespace Elvidor.Config
{
    internal enum DevicePrompt
    {
        None,
        Prompt,
        StartProcess,
        PromptAfter7Days,
        NotPrompt = None
    }
}
