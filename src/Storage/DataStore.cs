/*
 * Names the kinds of stored data and the answers to an overwrite conflict, per item or for all.
 */
using System.Text.Json;

namespace NorroRia.Storage;

public enum DataKind { FacialExpression, FaceNeutral, PoseCapture, UserGarment, FaceData, SceneArchive }
public enum OverwriteChoice { Overwrite, AllOverwrite, Skip, AllSkip }
