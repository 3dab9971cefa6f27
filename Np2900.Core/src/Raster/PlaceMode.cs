/*
 * Declares the two page placement modes, Actual and Fit.
 */
using Np2900.Core.Capt;

namespace Np2900.Core.Raster;

public enum PlaceMode { Actual, Fit }
