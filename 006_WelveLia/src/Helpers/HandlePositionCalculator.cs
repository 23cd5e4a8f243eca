/*
 * Computes where a connector handle sits on a rectangular node. GetHandlePosition maps each
 * ConnectorType value to a fraction of the node width and a fraction of its height. The two
 * private helpers turn those fractions into coordinates by adding the scaled size to the node
 * position. Top handles use height fraction 0 and bottom ones 1, left handles use width fraction 0
 * and right ones 1, with the other axis at a quarter, a half or three quarters. Several connector
 * types resolve to the same point.
 */
using WelveLia.Shared.Constants;

namespace WelveLia.Helpers
{
    /// <summary>
    /// Has no state and only static members, so there is nothing to construct or share.
    /// </summary>
    public class HandlePositionCalculator
    {
        private const double StartQuarters = 0;         // No offset          "0%"
        private const double OneQuarters = 1.0 / 4;     // One-quarter offset "25%"
        private const double TwoQuarters = 1.0 / 2;     // One-half offset    "50%"
        private const double ThreeQuarters = 3.0 / 4;   // Three-quarter offset "75%"
        /// <summary>
        /// Declared as int, but it converts to 1.0 when passed as a double factor.
        /// </summary>
        private const int FullQuarters = 1;             // Full offset        "100%"

        /// <summary>
        /// Calculates the xy position of the client end of a handle (connector)
        /// </summary>
        /// <param name="nodePositionX">X Position of the node containing the handle</param>
        /// <param name="nodePositionY">Y Position of the node containing the handle</param>
        /// <param name="nodeWidth">Width of the node containing the handle</param>
        /// <param name="nodeHeight">Height of the node containing the handle</param>
        /// <param name="handlePosition">One of the XY based connector positions on a node, see [Shared.Constants].ConnectorType</param>
        /// <returns>(double x, double y) as a tuple relative to node's x&amp;y, if invalid connector type (0,0)</returns>
        public static (double, double) GetHandlePosition(double nodePositionX, double nodePositionY, double nodeWidth, double nodeHeight, int handlePosition)
        {
            (double, double) retValue;

            // ConnectorType members serve as case labels, so they must be int constants. The
            // result is the node position plus size times factor, in the same coordinate space as
            // the node position. Example: for a node at (100, 50) with width 200 and height 80,
            // TL1 gives (100 + 200·0.25, 50) = (150, 50) and RB1 gives (300, 50 + 80·0.75) = (300,
            // 110).
            switch (handlePosition)
            {
                // The U-prefixed types UTL1, UTR1, UBL1 and UBR1 resolve to the same points as
                // TL1, TUR1, BL1 and BUR1 respectively.
                case ConnectorType.TL1:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, OneQuarters), GetNodeYLine(nodePositionY, nodeHeight, StartQuarters));
                    break;
                case ConnectorType.UTL1:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, OneQuarters), GetNodeYLine(nodePositionY, nodeHeight, StartQuarters));
                    break;
                case ConnectorType.TM2:
                    // The literal 0.5 equals TwoQuarters; TM2, TR1, TS1, TM3 and T all resolve to
                    // the middle of the top edge.
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, 0.5), GetNodeYLine(nodePositionY, nodeHeight, StartQuarters));
                    break;
                case ConnectorType.TR1:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, 0.5), GetNodeYLine(nodePositionY, nodeHeight, StartQuarters));
                    break;
                case ConnectorType.TS1:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, 0.5), GetNodeYLine(nodePositionY, nodeHeight, StartQuarters));
                    break;
                case ConnectorType.TM3:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, 0.5), GetNodeYLine(nodePositionY, nodeHeight, StartQuarters));
                    break;
                case ConnectorType.T:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, 0.5), GetNodeYLine(nodePositionY, nodeHeight, StartQuarters));
                    break;
                case ConnectorType.TUR1:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, ThreeQuarters), GetNodeYLine(nodePositionY, nodeHeight, StartQuarters));
                    break;
                case ConnectorType.UTR1:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, ThreeQuarters), GetNodeYLine(nodePositionY, nodeHeight, StartQuarters));
                    break;
                case ConnectorType.BL1:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, OneQuarters), GetNodeYLine(nodePositionY, nodeHeight, FullQuarters));
                    break;
                case ConnectorType.UBL1:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, OneQuarters), GetNodeYLine(nodePositionY, nodeHeight, FullQuarters));
                    break;
                case ConnectorType.BM2:
                    // BM2 and BR1 both resolve to the middle of the bottom edge.
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, 0.5), GetNodeYLine(nodePositionY, nodeHeight, FullQuarters));
                    break;
                case ConnectorType.BR1:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, 0.5), GetNodeYLine(nodePositionY, nodeHeight, FullQuarters));
                    break;
                case ConnectorType.BUR1:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, ThreeQuarters), GetNodeYLine(nodePositionY, nodeHeight, FullQuarters));
                    break;
                case ConnectorType.UBR1:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, ThreeQuarters), GetNodeYLine(nodePositionY, nodeHeight, FullQuarters));
                    break;
                // The left-edge pairs LT1/LT2, LM2/LM3 and LB1/LB2 each share a point at a
                // quarter, a half and three quarters of the height.
                case ConnectorType.LT1:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, StartQuarters), GetNodeYLine(nodePositionY, nodeHeight, OneQuarters));
                    break;
                case ConnectorType.LT2:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, StartQuarters), GetNodeYLine(nodePositionY, nodeHeight, OneQuarters));
                    break;
                case ConnectorType.LM2:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, StartQuarters), GetNodeYLine(nodePositionY, nodeHeight, TwoQuarters));
                    break;
                case ConnectorType.LM3:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, StartQuarters), GetNodeYLine(nodePositionY, nodeHeight, TwoQuarters));
                    break;
                case ConnectorType.LB1:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, StartQuarters), GetNodeYLine(nodePositionY, nodeHeight, ThreeQuarters));
                    break;
                case ConnectorType.LB2:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, StartQuarters), GetNodeYLine(nodePositionY, nodeHeight, ThreeQuarters));
                    break;
                // The right-edge pairs RT2/RT5, RM2/RM3 and RB1/RB4 mirror the left edge at x plus
                // the full width.
                case ConnectorType.RT2:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, FullQuarters), GetNodeYLine(nodePositionY, nodeHeight, OneQuarters));
                    break;
                case ConnectorType.RT5:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, FullQuarters), GetNodeYLine(nodePositionY, nodeHeight, OneQuarters));
                    break;
                case ConnectorType.RM2:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, FullQuarters), GetNodeYLine(nodePositionY, nodeHeight, TwoQuarters));
                    break;
                case ConnectorType.RM3:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, FullQuarters), GetNodeYLine(nodePositionY, nodeHeight, TwoQuarters));
                    break;
                case ConnectorType.RB1:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, FullQuarters), GetNodeYLine(nodePositionY, nodeHeight, ThreeQuarters));
                    break;
                case ConnectorType.RB4:
                    retValue = (GetNodeXLine(nodePositionX, nodeWidth, FullQuarters), GetNodeYLine(nodePositionY, nodeHeight, ThreeQuarters));
                    break;

                // Unknown values yield (0, 0), the origin itself rather than the node position.
                default:
                    retValue = (0, 0);
                    break;
            }

            return retValue;
        }

        /// <summary>
        /// Position plus size times factor; for example y 50, height 80 and factor 0.5 give 90.
        /// </summary>
        private static double GetNodeYLine(double nodePositionY, double nodeHeight, double factor)
        {
            return nodePositionY + nodeHeight * factor;
        }

        /// <summary>
        /// Same formula on the x axis, using the node width.
        /// </summary>
        private static double GetNodeXLine(double nodePositionX, double nodeWidth, double factor)
        {
            return nodePositionX + nodeWidth * factor;
        }
    }
}
