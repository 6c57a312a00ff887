/*
 * Defines two internal enumerations, each a fixed set of named options.
 */
namespace NodeRunner.App.World;

internal enum ViewerKind { Vehicle, Object, Ped }
internal enum ViewerShading { Textured, Clay, Wireframe }
