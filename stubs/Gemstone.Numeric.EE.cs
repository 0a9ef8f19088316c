// Stand-in for Gemstone.Numeric.EE, which no registry serves: the IEEE C37.118 signal types.
namespace Gemstone.Numeric.EE;

public enum SignalType { IPHM, IPHA, VPHM, VPHA, FREQ, DFDT, ANLG, FLAG, DIGI, CALC, STAT, ALOG, QUAL, ALRM, NONE }
