/*
 * Resource keys kept as string constants. Utility.GetColor looks up brushes by such keys, and
 * VoxelPreviewViewModel takes its selection glow color from SelectColor.
 */
namespace Creative.MinecraftScan.Utils
{
   public class ResourceIds
   {
      public const string AppTitle = "resAppTitle";
      public const string OutOfRange = "resOutOfRange";
      public const string FaceNotDetected = "resFaceNotDetected";

      public const string MoveLeft = "resMoveLeft";
      public const string MoveRight = "resMoveRight";
      public const string MoveUp = "resMoveUp";
      public const string MoveDown = "resMoveDown";
      public const string MoveForward = "resMoveForward";
      public const string MoveBack = "resMoveBack";
      public const string TurnLeft = "resTurnLeft";
      public const string TurnRight = "resTurnRight";
      public const string TiltUp = "resTiltUp";
      public const string TiltDown = "resTiltDown";
      /// <summary>
      /// This key must name a SolidColorBrush, or the cast in Utility.GetColor throws.
      /// </summary>
      public const string SelectColor = "resSelectColor";
   }
}
