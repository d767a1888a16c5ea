/*
 * The global using the Apple SDK gives every file of an iOS / Mac Catalyst app: nfloat, the
 * native-width float of CoreGraphics.
 */
global using nfloat = System.Runtime.InteropServices.NFloat;
