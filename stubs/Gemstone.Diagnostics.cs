// Stand-in for Gemstone.Diagnostics, which no registry serves: only the members the parts call.
namespace Gemstone.Diagnostics;

public enum MessageLevel { Info, Warning, Error }
