/*
 * Builds the NAKA shrine under the root transform r. The exterior comes first: stylobate, entry
 * steps, forecourt props, a walled hall with a tiled roof, and the porch rope. The interior
 * follows: floors, tatami, dais and altar, lamps, ceiling, light, and the floor colliders around
 * the hatch. Pieces go through the shared N* helpers, which gather into mbByMat. Three NFlush
 * calls close three named batches: the exterior, the interior with hatch and stair, and the
 * chamber under its own child transform. Collision is added apart from the visuals with Col, ColMM
 * and ColSlope. The method sets NakaRoot, NakaHallLight, nCover and NakaChamberRoot, then logs the
 * key dimensions.
 */
using System.Linq;
using UnityEngine;
#pragma warning disable CS0618

namespace DorroRa {
    public static partial class EggProps {
        // NAKA: a shrine hall on a raised stone stylobate. Outside: entry steps, torii, stone
        // lanterns and a water basin; a tiled roof over plastered walls. Inside: tatami, a dais
        // with the altar cabinet, a hatch with a stair down to the chamber below.
        private static void BuildNaka(Transform r, EggDef d) {
            // Rope height at fraction u of the 5.4 span. It is 4.1 at u = 0 and u = 1 and dips to
            // 4.1 - 0.22 = 3.88 at u = 0.5. The rope segments, streamers and tassels all read this
            // one curve, so they stay in line.
            float Sag(float u) => 4.1f - Mathf.Sin(u * Mathf.PI) * 0.22f; // rope droop across the porch
            NakaMats();
            // mbByMat is cleared before any N* call, so the first NFlush only picks up pieces from this
            // build.
            NakaRoot = r; mbByMat.Clear();
            // Declared here so the local Yr can capture it, but assigned only in the roof section.
            // C# definite assignment therefore allows calls to Yr only after that assignment.
            Vector2[] prof;
            float FY = 0.8f;      // stylobate top
            float midX = 295f;
            // The hall footprint is 12 in x by 11.4 in z. It is inset 0.8 from the stylobate on
            // the west and east sides and 0.6 on the north. On the south it leaves a 1.6 strip
            // (88.6..90.2) that becomes the porch.
            float hallW = 289f, hallE = 301f, hallS = 90.2f, hallN = 101.6f;
            float WT = 5f;        // wall top
            Vector3 up = Vector3.up;
            // The four stylobate side faces run from the ground up to FY. The south and west faces
            // take the flip flag and the north and east faces do not, which is the same pairing
            // WallSeg uses for faces pointing toward -z/-x and +z/+x.
            NWallZ(mStoneN, 288.2f, 301.8f, 0.0f, FY, 88.6f, true, 2.5f);
            NWallZ(mStoneN, 288.2f, 301.8f, 0.0f, FY, 102.2f, false, 2.5f);
            NWallX(mStoneN, 88.6f, 102.2f, 0.0f, FY, 288.2f, true, 2.5f);
            NWallX(mStoneN, 88.6f, 102.2f, 0.0f, FY, 301.8f, false, 2.5f);
            // The stone top is laid only as west, east and north margin strips around the hall.
            // The porch gets boards and the hall interior gets its own floors later, so no part of
            // the platform top is drawn twice.
            NFloor(mStoneN, 288.2f, hallW, 88.6f, 102.2f, FY, 2.5f, false);
            NFloor(mStoneN, hallE, 301.8f, 88.6f, 102.2f, FY, 2.5f, false);
            NFloor(mStoneN, hallW, hallE, hallN, 102.2f, FY, 2.5f, false);
            NFloor(mWoodF, hallW, hallE, 88.6f, hallS, FY + 0.01f, 1.6f, false); // porch boards
            // entry steps: three treads up to the stylobate
            for(int i = 0; i < 3; i++) {
                // Each tread is a solid box from the ground up: tread i rises to 0.2·(i+1) and
                // starts 0.5·i further north. That gives tops of 0.2, 0.4 and 0.6 at z 87.1, 87.6
                // and 88.1, with a final 0.2 rise onto FY = 0.8. All three treads end at 88.601,
                // just past the stylobate face at 88.6.
                NBoxMM(mStoneN, midX - 2.6f, midX + 2.6f, 0f, 0.20f * (i + 1), 87.10f + i * 0.5f, 88.601f, 2.5f, false);
            }
            // The steps collide as one ramp rather than one box per tread. It runs from ground
            // level at z 86.85 to FY at z 88.65 and is 0.1 wider each side than the treads. Here
            // and in the roof, the Vector2 points are (z, y).
            ColSlope(r, "naka_steps", midX - 2.7f, midX + 2.7f, new Vector2(86.85f, 0f), new Vector2(88.65f, FY), 0.3f, true);
            NFloor(mPavingN, 285.8f, 292.4f, 85.7f, 88.3f, 0.035f, 3f, false); // paving in front of the
            NFloor(mPavingN, 292.4f, 297.6f, 84.6f, 87.1f, 0.035f, 3f, false); // steps, on two levels
            // torii on the west side of the forecourt
            foreach (float bz in new float[]{85.25f, 88.75f}) { // torii posts
                // Both posts stand at x 286.6, 3.5 apart in z. The gate therefore spans
                // north–south and is passed through by moving along x. Each post is 4.6 tall,
                // centred at 2.3 so it rests on the ground.
                NBox(mWoodR, new Vector3(286.6f, 2.3f, bz), new Vector3(0.42f, 4.6f, 0.42f), 1.4f, false);
                NBox(mStoneN, new Vector3(286.6f, 0.2f, bz), new Vector3(0.7f, 0.4f, 0.7f), 1.2f, false); // plinth
                // The collider is a little wider than the 0.42 post. The plinths get no collider
                // of their own.
                Col(r, "naka_torii_post", new Vector3(286.6f, 2.3f, bz), new Vector3(0.5f, 4.6f, 0.5f), 0f);
            }
            // All lintels are centred on z 87, midway between the posts. The posts' outer faces
            // span 85.04..88.96, so the 5 and 5.5 lengths overhang them and the 4.3 tie beam just
            // passes through them.
            NBox(mWoodR, new Vector3(286.6f, 4.72f, 87f), new Vector3(0.36f, 0.34f, 5f), 1.4f, true); // lower lintel
            NBox(mWoodD, new Vector3(286.6f, 4.98f, 87f), new Vector3(0.52f, 0.18f, 5.5f), 1.4f, true); // top cap
            NBox(mWoodR, new Vector3(286.6f, 3.9f, 87f), new Vector3(0.26f, 0.3f, 4.3f), 1.4f, true); // tie beam
            // The strut fills the gap between the tie beam top (3.9 + 0.15 = 4.05) and the lintel
            // underside (4.72 - 0.17 = 4.55) exactly: 4.3 ± 0.25.
            NBox(mWoodD, new Vector3(286.6f, 4.3f, 87f), new Vector3(0.12f, 0.5f, 0.36f), 1.4f, true); // centre strut
            // stone lanterns either side of the steps, paper windows on three faces
            foreach (float lx in new float[]{midX - 3.7f, midX + 3.7f}) {
                // The lanterns stand at x 291.3 and 298.7, just outside the 292.4..297.6 treads.
                // The stacked boxes touch without gaps: base 0..0.3, shaft 0.3..1.4, shelf
                // 1.4..1.52, firebox 1.52..1.96, cap 1.96..2.14, knob 2.14..2.3.
                Vector3 foot = new Vector3(lx, 0f, 87.3f);
                NBox(mStoneN, foot + up * 0.15f, new Vector3(0.7f, 0.3f, 0.7f), 1.2f, false);
                NBox(mStoneN, foot + up * 0.85f, new Vector3(0.3f, 1.1f, 0.3f), 1.2f, false);
                NBox(mStoneN, foot + up * 1.46f, new Vector3(0.72f, 0.12f, 0.72f), 1.2f, true);
                NBox(mStoneN, foot + up * 1.74f, new Vector3(0.46f, 0.44f, 0.46f), 1.2f, false);
                NBox(mStoneN, foot + up * 2.05f, new Vector3(0.95f, 0.18f, 0.95f), 1.2f, true);
                NBox(mStoneN, foot + up * 2.22f, new Vector3(0.3f, 0.16f, 0.3f), 1.2f, false);
                // Paper windows go on the -z, -x and +x faces. The +z face, which looks toward the
                // stylobate, stays plain stone.
                foreach (Vector3 face in new Vector3[]{Vector3.back, Vector3.left, Vector3.right}) {
                    // Offset 0.235 from the firebox centre, so each window lies 0.005 outside its
                    // 0.23 half-width face.
                    Vector3 wc = foot + up * 1.74f + face * 0.235f;
                    // Cross(up, face) lies horizontal and in the face's plane; for face = back it
                    // is -x. Scaling it by 0.13 makes each window 0.26 wide, matching its 0.26
                    // height.
                    Vector3 half = Vector3.Cross(up, face) * 0.13f;
                    NQ(mPaperGlow, wc - half - up * 0.13f, wc + half - up * 0.13f, wc + half + up * 0.13f, wc - half + up * 0.13f, face, 1f);
                }
                // One box covers the lantern from ground to 2.2, wider than every piece except the
                // cap.
                Col(r, "naka_lantern", foot + up * 1.1f, new Vector3(0.75f, 2.2f, 0.75f), 0f);
            }
            // water basin
            NBox(mStoneN, new Vector3(302.9f, 0.35f, 86.3f), new Vector3(1.7f, 0.7f, 1f), 1.5f, false);
            // The water plane sits 0.005 above the basin top at 0.7. It is inset from the 1.7 × 1
            // block: x 302.2..303.6 inside 302.05..303.75, and z 85.95..86.65 inside 85.8..86.8.
            NFloor(mWater, 302.2f, 303.6f, 85.95f, 86.65f, 0.705f, 1f, false);
            Col(r, "naka_basin", new Vector3(302.9f, 0.35f, 86.3f), new Vector3(1.7f, 0.7f, 1f), 0f);
            // hall walls: wood wainscot below, plaster above, doorway in the south wall
            // The doorway is 2.4 wide, so its jambs stand between the front pillars at hallW + 4
            // and hallE - 4, clear of the lit screens beside them.
            float doorW = midX - 1.2f, doorE = midX + 1.2f;
            // doorTop is 4.0, wainY is 2.1, and th is the 0.3 wall thickness that the face
            // offsets, reveals and colliders all reuse.
            float doorTop = FY + 3.2f;
            float wainY = FY + 1.3f;
            float th = 0.3f;
            // Draws one wall run as two parallel faces, outer and inner, each split into a
            // wainscot band (FY..wainY) and a plaster band (wainY..WT). alongX picks NWallZ for
            // walls running in x at a fixed z and NWallX for walls running in z at a fixed x.
            void WallSeg(bool alongX, float from, float to, float fixedC, int outSign) {
                for (int face = 0; face < 2; face++) {
                    // The inner face moves by -outSign·th, which is always toward the hall. For
                    // the south wall (outSign -1) it goes to fixedC + 0.3; for the north wall (+1)
                    // it goes to fixedC - 0.3.
                    float off = face == 0 ? 0f : -outSign * th;
                    bool outer = face == 0;
                    // flip is true for the south/west outer face and for the north/east inner
                    // face. Each of these faces looks toward -z or -x, so both faces of every wall
                    // point away from its core.
                    bool flip = (outSign < 0) == outer;
                    if (alongX) {
                        NWallZ(mWoodP, from, to, FY, wainY, fixedC + off, flip, 1.6f);
                        NWallZ(mPlasterN, from, to, wainY, WT, fixedC + off, flip, 3f);
                    } else {
                        NWallX(mWoodP, from, to, FY, wainY, fixedC + off, flip, 1.6f);
                        NWallX(mPlasterN, from, to, wainY, WT, fixedC + off, flip, 3f);
                    }
                }
            }
            // gable top under the roof profile, 0.14 below the tiles
            float Yr(float zq) {
                // Takes the first profile segment whose z range holds zq, interpolates linearly,
                // and lowers the result 0.14. Example: Yr(101.6) falls in 97..102.9, giving 8.3 +
                // (4.6 / 5.9)·(-3.4) - 0.14 ≈ 5.51.
                for (int pi = 0; pi + 1 < prof.Length; pi++) {
                    if (zq >= prof[pi].x && zq <= prof[pi + 1].x) {
                        return Mathf.Lerp(prof[pi].y, prof[pi + 1].y, (zq - prof[pi].x) / (prof[pi + 1].x - prof[pi].x)) - 0.14f;
                    }
                }
                // Outside the profile's z range (86.9..102.9) the gable top falls back to the wall
                // top.
                return WT;
            }
            // The south wall is built as two runs either side of the 293.8..296.2 doorway. outSign
            // is -1 for the south and west walls and +1 for the north and east walls.
            WallSeg(true, hallW, doorW, hallS, -1);
            WallSeg(true, doorE, hallE, hallS, -1);
            WallSeg(true, hallW, hallE, hallN, 1);
            WallSeg(false, hallS, hallN, hallW, -1);
            WallSeg(false, hallS, hallN, hallE, 1);
            // Above the doorway the wall is plaster only, on both faces, because doorTop already
            // lies above wainY.
            NWallZ(mPlasterN, doorW, doorE, doorTop, WT, hallS, true, 3f);
            NWallZ(mPlasterN, doorW, doorE, doorTop, WT, hallS + th, false, 3f);
            // These are the reveals across the wall thickness. The west one is unflipped and the
            // east one is flipped, so each faces into the opening.
            NWallX(mWoodD, hallS, hallS + th, FY, doorTop, doorW, false, 1.4f);
            NWallX(mWoodD, hallS, hallS + th, FY, doorTop, doorE, true, 1.4f);
            // The soffit at doorTop uses the same true flag as the ceiling, which is a surface
            // seen from below.
            NFloor(mWoodD, doorW, doorE, hallS, hallS + th, doorTop, 1.4f, true);
            // pillars
            foreach (float px in new float[]{hallW, hallW + 4f, hallE - 4f, hallE}) {
                // The pillar centre sits 0.02 outside the wall face and its depth is 0.36, so it
                // spans hallS - 0.2..hallS + 0.16 and straddles the outer face.
                NBox(mWoodD, new Vector3(px, (FY + WT) / 2f, hallS - 0.02f), new Vector3(0.34f, WT - FY, 0.36f), 1.4f, false);
                NBox(mWoodD, new Vector3(px, (FY + WT) / 2f, hallN + 0.02f), new Vector3(0.34f, WT - FY, 0.36f), 1.4f, false);
            }
            // z 94.0 and 97.8 split each 11.4-deep side wall into three 3.8 bays.
            foreach (float pz in new float[]{hallS + 3.8f, hallS + 7.6f}) {
                NBox(mWoodD, new Vector3(hallW - 0.02f, (FY + WT) / 2f, pz), new Vector3(0.36f, WT - FY, 0.34f), 1.4f, false);
                NBox(mWoodD, new Vector3(hallE + 0.02f, (FY + WT) / 2f, pz), new Vector3(0.36f, WT - FY, 0.34f), 1.4f, false);
            }
            foreach (float jx in new float[]{doorW - 0.17f, doorE + 0.17f}) { // door jambs
                // Each 0.34 jamb is centred 0.17 outside a doorway edge, so its inner face lines
                // up with the opening.
                NBox(mWoodD, new Vector3(jx, (FY + doorTop) / 2f, hallS - 0.03f), new Vector3(0.34f, doorTop - FY, 0.4f), 1.4f, false);
            }
            // The head is 2.4 + 0.9 = 3.3 long, reaching 0.45 past each doorway edge. That covers
            // both jambs, whose outer faces lie 0.34 out, and it sits from doorTop to doorTop +
            // 0.34.
            NBox(mWoodD, new Vector3(midX, doorTop + 0.17f, hallS - 0.03f), new Vector3(doorE - doorW + 0.9f, 0.34f, 0.4f), 1.4f, true); // door head
            // wall plates
            NBox(mWoodD, new Vector3(midX, WT - 0.15f, hallS - 0.04f), new Vector3(hallE - hallW + 0.4f, 0.3f, 0.34f), 1.4f, true);
            // The plates occupy WT - 0.3..WT and run 0.2 past the wall ends on each side.
            NBox(mWoodD, new Vector3(midX, WT - 0.15f, hallN + 0.04f), new Vector3(hallE - hallW + 0.4f, 0.3f, 0.34f), 1.4f, true);
            NBox(mWoodD, new Vector3(hallW - 0.04f, WT - 0.15f, (hallS + hallN) / 2f), new Vector3(0.34f, 0.3f, hallN - hallS), 1.4f, true);
            NBox(mWoodD, new Vector3(hallE + 0.04f, WT - 0.15f, (hallS + hallN) / 2f), new Vector3(0.34f, 0.3f, hallN - hallS), 1.4f, true);
            // lit paper screens beside the door and barred windows further out
            foreach (float side in new float[]{-1f, 1f}) {
                // Screen centres are 291.85 and 298.15. A 1.36 width gives 291.17..292.53 on the
                // west, which ends short of the pillar face at 292.83.
                float sx = midX + side * 3.15f;
                float sw = 1.36f;
                float sy0 = FY + 0.04f;
                float sy1 = doorTop - 0.04f;
                float sz = hallS - 0.09f;
                NWallZ(mPaperLit, sx - sw / 2f, sx + sw / 2f, sy0, sy1, sz, true, 2f);
                // Five vertical bars stand sw/4 = 0.34 apart; the two outer bars are thicker
                // (0.09) and frame the screen.
                for (int col = 0; col <= 4; col++) {
                    float bw = (col == 0 || col == 4) ? 0.09f : 0.035f;
                    NBox(mWoodD, new Vector3(sx - sw / 2f + col * sw / 4f, (sy0 + sy1) / 2f, sz - 0.02f), new Vector3(bw, sy1 - sy0, 0.05f), 1f, false);
                }
                // Eight horizontal bars are spaced 3.12 / 7 ≈ 0.446 apart from sy0 to sy1, again
                // with thicker end bars.
                for (int row = 0; row <= 7; row++) {
                    float bh = (row == 0 || row == 7) ? 0.09f : 0.035f;
                    NBox(mWoodD, new Vector3(sx, sy0 + row * (sy1 - sy0) / 7f, sz - 0.02f), new Vector3(sw, bh, 0.05f), 1f, false);
                }
                // Window centres are 290.05 and 299.95. The black backing is 1.24 wide, spans FY +
                // 1.75..FY + 2.75, and sits 0.012 in front of the wall.
                float gx = midX + side * 4.95f;
                NWallZ(mBlack, gx - 0.62f, gx + 0.62f, FY + 1.75f, FY + 2.75f, hallS - 0.012f, true, 1f);
                // Seven bars run edge to edge, 1.24 / 6 ≈ 0.207 apart, each 1 tall to match the
                // backing.
                for (int bar = 0; bar <= 6; bar++) {
                    NBox(mWoodD, new Vector3(gx - 0.62f + bar * 1.24f / 6f, FY + 2.25f, hallS - 0.04f), new Vector3(0.06f, 1f, 0.06f), 1f, false);
                }
                // Sill and head rails lie just below and just above the window opening and are
                // 0.16 longer than it.
                NBox(mWoodD, new Vector3(gx, FY + 1.7f, hallS - 0.04f), new Vector3(1.4f, 0.1f, 0.1f), 1f, false);
                NBox(mWoodD, new Vector3(gx, FY + 2.8f, hallS - 0.04f), new Vector3(1.4f, 0.1f, 0.1f), 1f, false);
            }
            // plaque with the crest over the door
            NBox(mWoodD, new Vector3(midX, doorTop + 0.62f, hallS - 0.06f), new Vector3(1.5f, 0.52f, 0.08f), 1f, false);
            // The crest sits at hallS - 0.105, 0.005 in front of the plaque face at hallS - 0.10.
            // Its 0.48 square spans doorTop + 0.39..0.87, inside the plaque's 0.36..0.88 band.
            NQR(mCrestN, new Vector3(midX - 0.24f, doorTop + 0.39f, hallS - 0.105f), new Vector3(midX + 0.24f, doorTop + 0.39f, hallS - 0.105f), new Vector3(midX + 0.24f, doorTop + 0.87f, hallS - 0.105f), new Vector3(midX - 0.24f, doorTop + 0.87f, hallS - 0.105f), Vector3.back, Recon.Full);
            // The front wall collides as three boxes (left, right, above the door), which keeps
            // the doorway open below doorTop. The side boxes run the full hall depth and overlap
            // the front and back boxes at the corners.
            ColMM(r, "naka_wallFL", hallW, doorW, FY, WT, hallS, hallS + th);
            ColMM(r, "naka_wallFR", doorE, hallE, FY, WT, hallS, hallS + th);
            ColMM(r, "naka_wallFT", doorW, doorE, doorTop, WT, hallS, hallS + th);
            ColMM(r, "naka_wallN", hallW, hallE, FY, WT, hallN - th, hallN);
            ColMM(r, "naka_wallW", hallW, hallW + th, FY, WT, hallS, hallN);
            ColMM(r, "naka_wallE", hallE - th, hallE, FY, WT, hallS, hallN);
            // roof: profile (z, y) from the south eave over the ridge to the north eave
            float ridgeZ = 97f, ridgeY = 8.3f;
            // The eaves overhang each gable end by 1, giving 288..302, a 14-wide roof.
            float eaveW = hallW - 1f, eaveE = hallE + 1f;
            // The roof steepens toward the ridge on the south side, with slopes of about 0.18,
            // 0.33 and 0.57 per unit z. It then falls at about 0.58 to the north eave. The ridge
            // at z 97 lies north of the hall's midpoint at 95.9.
            prof = new Vector2[]{new Vector2(86.9f, 4.3f), new Vector2(89.2f, 4.72f), new Vector2(92.8f, 5.9f), new Vector2(ridgeZ, ridgeY), new Vector2(102.9f, 4.9f)};
            for (int seg = 0; seg + 1 < prof.Length; seg++) {
                Vector2 p0 = prof[seg];
                Vector2 p1 = prof[seg + 1];
                // Rows are ceil(length / 2.3), at least 1. The segment lengths ≈ 2.34, 3.79, 4.84
                // and 6.81 give 2, 2, 3 and 3 rows. The 7 columns are each 2 wide.
                int rows = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(p0, p1) / 2.3f));
                int cols = 7;
                // Cross(right, (0, dy, dz)) is (0, -dz, dy). Every step in this profile has dz >
                // 0, so y is negative and the normal is always negated to (0, dz, -dy), pointing
                // up and outward on both slopes.
                Vector3 nrm = Vector3.Cross(Vector3.right, new Vector3(0f, p1.y - p0.y, p1.x - p0.x)).normalized;
                if (nrm.y < 0f) {
                    nrm = -nrm;
                }
                for (int ri = 0; ri < rows; ri++) {
                    for (int ci = 0; ci < cols; ci++) {
                        Vector2 lo = Vector2.Lerp(p0, p1, (float)ri / rows);
                        Vector2 hi = Vector2.Lerp(p0, p1, (float)(ri + 1) / rows);
                        float xa = Mathf.Lerp(eaveW, eaveE, (float)ci / cols);
                        float xb = Mathf.Lerp(eaveW, eaveE, (float)(ci + 1) / cols);
                        // q0 is always the lower end in y. On both the rising and falling slopes
                        // every tile quad therefore starts from its downhill edge.
                        bool rising = p1.y > p0.y;
                        Vector2 q0 = rising ? lo : hi;
                        Vector2 q1 = rising ? hi : lo;
                        NQR(mTilesN, new Vector3(xa, q0.y, q0.x), new Vector3(xb, q0.y, q0.x), new Vector3(xb, q1.y, q1.x), new Vector3(xa, q1.y, q1.x), nrm, Recon.RectTiles);
                    }
                }
                // The underside sits 0.14 below the tiles along the normal, the same 0.14 that Yr
                // takes off the gable tops. It faces -nrm, that is, downward.
                Vector3 under = nrm * -0.14f;
                NQ(mWoodD, new Vector3(eaveW, p0.y, p0.x) + under, new Vector3(eaveE, p0.y, p0.x) + under, new Vector3(eaveE, p1.y, p1.x) + under, new Vector3(eaveW, p1.y, p1.x) + under, -nrm, 1.6f);
                foreach (float ex in new float[]{eaveW, eaveE}) { // barge boards
                    // Each barge board is a vertical strip at the eave end, from 0.02 above to 0.3
                    // below the profile, facing -x on the west and +x on the east.
                    NQ(mWoodD, new Vector3(ex, p0.y + 0.02f, p0.x), new Vector3(ex, p1.y + 0.02f, p1.x), new Vector3(ex, p1.y - 0.3f, p1.x), new Vector3(ex, p0.y - 0.3f, p0.x), ex < midX ? Vector3.left : Vector3.right, 1.4f);
                }
                // One sloped collider per profile segment, named naka_roof0 to naka_roof3.
                ColSlope(r, "naka_roof" + seg.ToString(), eaveW, eaveE, p0, p1, 0.25f, true);
            }
            // Each fascia sits 0.1 below its eave point (4.3 → 4.2 at the south, 4.9 → 4.8 at the
            // north) across the full 14 width.
            NBox(mWoodD, new Vector3(midX, 4.2f, 86.9f), new Vector3(eaveE - eaveW, 0.26f, 0.2f), 1.4f, true); // eave fascias
            NBox(mWoodD, new Vector3(midX, 4.8f, 102.9f), new Vector3(eaveE - eaveW, 0.26f, 0.2f), 1.4f, true);
            NBox(mWoodD, new Vector3(midX, ridgeY + 0.1f, ridgeZ), new Vector3(eaveE - eaveW + 0.3f, 0.36f, 0.5f), 1.4f, true); // ridge beam
            for (int kb = 0; kb < 5; kb++) { // ridge billets
                // Billets at x 289.6, 292.3, 295, 297.7 and 300.4 are 2.7 apart. Their base at
                // ridgeY + 0.57 rests on the beam top at ridgeY + 0.58.
                NBox(mWoodD, new Vector3(Mathf.Lerp(hallW + 0.6f, hallE - 0.6f, kb / 4f), ridgeY + 0.42f, ridgeZ), new Vector3(0.34f, 0.3f, 1.3f), 1.4f, true);
            }
            foreach (float chx in new float[]{eaveW + 0.15f, eaveE - 0.15f}) { // crossed finials at the ridge ends
                foreach (float lean in new float[]{-1f, 1f}) {
                    // Each board is shifted ±0.42 in z and tilted ±28° about x, so its lower end
                    // leans past the other. The pair crosses about 0.16 above ridgeY and opens
                    // into a V above that.
                    NBoxQ(mWoodD, new Vector3(chx, ridgeY + 0.95f, ridgeZ + lean * 0.42f), new Vector3(0.14f, 2.3f, 0.22f), Quaternion.Euler(lean * 28f, 0f, 0f), 1.4f, true);
                }
            }
            // plastered gables and their king posts
            foreach (float gwx in new float[]{hallW, hallE}) {
                // The inner face is offset toward the hall: +th on the west gable and -th on the
                // east.
                float inner = gwx < midX ? th : -th;
                // The breakpoints include the profile kinks at 92.8 and 97. Each gable quad's top
                // edge therefore lies on a single straight profile segment and follows the roof
                // exactly.
                float[] gz = new float[]{hallS, 92.8f, ridgeZ, hallN};
                for (int zi = 0; zi + 1 < gz.Length; zi++) {
                    NQ(mPlasterN, new Vector3(gwx, WT, gz[zi]), new Vector3(gwx, WT, gz[zi + 1]), new Vector3(gwx, Yr(gz[zi + 1]), gz[zi + 1]), new Vector3(gwx, Yr(gz[zi]), gz[zi]), gwx < midX ? Vector3.left : Vector3.right, 3f);
                    NQ(mPlasterN, new Vector3(gwx + inner, WT, gz[zi]), new Vector3(gwx + inner, WT, gz[zi + 1]), new Vector3(gwx + inner, Yr(gz[zi + 1]), gz[zi + 1]), new Vector3(gwx + inner, Yr(gz[zi]), gz[zi]), gwx < midX ? Vector3.right : Vector3.left, 3f);
                }
                // The king post is 3.3 - 0.3 = 3 tall, centred at 6.45 so it spans 4.95..7.95. It
                // sits on the ridge line and 0.03 outside the gable plane.
                NBox(mWoodD, new Vector3(gwx + (gwx < midX ? -0.03f : 0.03f), (WT + ridgeY) / 2f - 0.2f, ridgeZ), new Vector3(0.36f, ridgeY - WT - 0.3f, 0.3f), 1.4f, false);
            }
            // porch posts, beam and the sacred rope with paper streamers
            foreach (float ppx in new float[]{midX - 2.9f, midX + 2.9f}) {
                // The porch posts stand 0.35 in from the stylobate edge, at x 292.1 and 297.9, and
                // rise from FY to 4.55.
                NBox(mWoodD, new Vector3(ppx, (FY + 4.55f) / 2f, 88.95f), new Vector3(0.34f, 4.55f - FY, 0.34f), 1.4f, false);
                Col(r, "naka_post", new Vector3(ppx, (FY + 4.55f) / 2f, 88.95f), new Vector3(0.36f, 4.55f - FY, 0.36f), 0f);
            }
            // The beam's top at 4.42 + 0.13 = 4.55 is level with the post tops.
            NBox(mWoodD, new Vector3(midX, 4.42f, 88.95f), new Vector3(6.6f, 0.26f, 0.3f), 1.4f, true);
            // The rope is six straight segments from u = rs/6 to (rs + 1)/6, with x = 292.3 +
            // 5.4u.
            for (int rs = 0; rs < 6; rs++) {
                float t0 = rs / 6f;
                float t1 = (rs + 1) / 6f;
                Vector3 ropeA = new Vector3(midX - 2.7f + t0 * 5.4f, Sag(t0), 88.95f);
                Vector3 ropeB = new Vector3(midX - 2.7f + t1 * 5.4f, Sag(t1), 88.95f);
                // Each box is lengthened 0.02 so neighbouring segments overlap at the joints.
                // FromToRotation lays the box's x axis along the segment, and the Euler(45, 0, 0)
                // on the right first rolls the box about its own length, giving a diamond
                // cross-section.
                NBoxQ(mRope, (ropeA + ropeB) / 2f, new Vector3(Vector3.Distance(ropeA, ropeB) + 0.02f, 0.17f, 0.17f), Quaternion.FromToRotation(Vector3.right, (ropeB - ropeA).normalized) * Quaternion.Euler(45f, 0f, 0f), 0.5f, true);
            }
            for (int si = 0; si < 4; si++) {
                // Streamers hang at u = 0.125, 0.375, 0.625 and 0.875, midway between and outside
                // the tassels at 0.25, 0.5 and 0.75.
                float st = (si + 0.5f) / 4f;
                Vector3 hang = new Vector3(midX - 2.7f + st * 5.4f, Sag(st) - 0.08f, 88.93f);
                for (int zz = 0; zz < 3; zz++) {
                    // Each streamer has three 0.22 × 0.28 paper pieces stepping down 0.26 at a
                    // time, so they overlap by 0.02. Their x alternates -0.07, +0.07, -0.07 to
                    // form a zigzag.
                    Vector3 pc = hang + new Vector3(zz % 2 == 0 ? -0.07f : 0.07f, -0.16f - zz * 0.26f, 0f);
                    NQ(mPaperLit, pc + new Vector3(-0.11f, -0.14f, 0f), pc + new Vector3(0.11f, -0.14f, 0f), pc + new Vector3(0.11f, 0.14f, 0f), pc + new Vector3(-0.11f, 0.14f, 0f), Vector3.back, 1f);
                }
            }
            for (int ti = 0; ti < 3; ti++) { // rope tassels
                float tt = (ti + 1f) / 4f;
                // The tassels are centred 0.34 below the rope curve.
                NBox(mRope, new Vector3(midX - 2.7f + tt * 5.4f, Sag(tt) - 0.34f, 88.95f), new Vector3(0.1f, 0.5f, 0.1f), 0.5f, true);
            }
            // Closes the exterior batch: every N* piece from the start of the method up to here
            // goes under naka_shrine.
            NFlush(r, "naka_shrine", true);
            // interior: floors around the hatch, tatami, dais
            float inW = hallW + th, inE = hallE - th, inS = hallS + th, inN = hallN - th;
            // The dais span 289.6..300.4 is 10.8 wide, exactly nine 1.2 mats.
            float daisW = 289.6f, daisE = 300.4f;
            // The threshold covers the doorway floor across the wall thickness (hallS..inS),
            // raised 0.006.
            NFloor(mWoodD, doorW, doorE, hallS, inS, FY + 0.006f, 1.4f, false); // threshold
            // Boards surround the tatami block 289.6..300.4 × 94.4..99.2: a full-width band south
            // of it, 0.3 strips on the west and east, and a 0.3 strip up to the dais front at
            // 99.5.
            NFloor(mWoodF, inW, inE, inS, 94.4f, FY, 1.6f, false);
            NFloor(mWoodF, inW, daisW, 94.4f, 99.2f, FY, 1.6f, false);
            NFloor(mWoodF, daisE, inE, 94.4f, 99.2f, FY, 1.6f, false);
            NFloor(mWoodF, inW, inE, 99.2f, 99.5f, FY, 1.6f, false);
            for (int tatamiRow = 0; tatamiRow < 2; tatamiRow++) {
                for (int mat = 1; mat <= 9; mat++) {
                    // Counting from the east, mat 1 lies at 299.2 and mat 9 at 289.6. The skipped
                    // mats 6–8 cover x 290.8..294.4 in both rows, which is the hatch rectangle
                    // used for the floor colliders.
                    if (mat < 6 || mat > 8) { // mats 6..8 leave the hatch open
                        float tx = daisW + (9 - mat) * 1.2f;
                        // Two mat rows starting at z 94.4 and 96.8. Their depth is 2.4, and
                        // each mat is inset 0.006 on all sides so visible seams remain.
                        float tz = tatamiRow == 0 ? 96.8f : 94.4f;
                        NQR(mTatami, new Vector3(tx + 0.006f, FY + 0.004f, tz + 0.006f), new Vector3(tx + 1.2f - 0.006f, FY + 0.004f, tz + 0.006f), new Vector3(tx + 1.2f - 0.006f, FY + 0.004f, tz + 2.4f - 0.006f), new Vector3(tx + 0.006f, FY + 0.004f, tz + 2.4f - 0.006f), up, Recon.Full);
                    }
                }
            }
            float daisS = 99.5f;
            float daisTop = FY + 0.45f;
            // The dais runs from FY up to daisTop = 1.25 and from 99.5 back to the inner north
            // wall. Its board top is inset 0.05 and raised 0.004.
            NBoxMM(mWoodD, daisW, daisE, FY, daisTop, daisS, inN, 1.4f, false);
            NFloor(mWoodF, daisW + 0.05f, daisE - 0.05f, daisS + 0.05f, inN, daisTop + 0.004f, 1.6f, false);
            ColMM(r, "naka_dais", daisW, daisE, FY, daisTop, daisS, inN);
            // altar cabinet with shutter and a small gabled roof
            NBoxMM(mPlasterN, midX - 1.3f, midX + 1.3f, daisTop + 0.3f, daisTop + 2.3f, 100f, 101.1f, 3f, false);
            // A 3-wide, 0.3-tall wooden base carries the 2.6-wide plaster body, which spans
            // daisTop + 0.3..2.3 and z 100..101.1.
            NBoxMM(mWoodD, midX - 1.5f, midX + 1.5f, daisTop, daisTop + 0.3f, 99.85f, 101.2f, 1.4f, false);
            // The shutter sits 0.015 in front of the body's front face at z 100 and is 1.7 square.
            NQR(mShutterN, new Vector3(midX - 0.85f, daisTop + 0.4f, 99.985f), new Vector3(midX + 0.85f, daisTop + 0.4f, 99.985f), new Vector3(midX + 0.85f, daisTop + 2.1f, 99.985f), new Vector3(midX - 0.85f, daisTop + 2.1f, 99.985f), Vector3.back, Recon.RectShutter);
            foreach (float side in new float[]{-1f, 1f}) {
                // Posts at x ± 1.3 mark the body's side edges on its front face.
                NBox(mWoodD, new Vector3(midX + side * 1.3f, daisTop + 1.3f, 100f), new Vector3(0.16f, 2f, 0.16f), 1.4f, false);
                // Each side slope rises from an eave at x ± 1.75 (daisTop + 2.25) to the ridge at
                // midX (daisTop + 3). Its normal (±0.4, 1, 0) leans outward.
                NQR(mTilesN, new Vector3(midX + side * 1.75f, daisTop + 2.25f, 99.7f), new Vector3(midX + side * 1.75f, daisTop + 2.25f, 101.25f), new Vector3(midX, daisTop + 3f, 101.25f), new Vector3(midX, daisTop + 3f, 99.7f), new Vector3(side * 0.4f, 1f, 0f), Recon.RectTiles);
            }
            // Its last two corners are both the apex, so this quad renders as the front gable
            // triangle.
            NQ(mPlasterN, new Vector3(midX - 1.75f, daisTop + 2.25f, 99.98f), new Vector3(midX + 1.75f, daisTop + 2.25f, 99.98f), new Vector3(midX, daisTop + 3f, 99.98f), new Vector3(midX, daisTop + 3f, 99.98f), Vector3.back, 3f);
            NBox(mWoodD, new Vector3(midX, daisTop + 3.02f, 100.47f), new Vector3(0.2f, 0.16f, 1.7f), 1.4f, true);
            ColMM(r, "naka_cabinet", midX - 1.5f, midX + 1.5f, daisTop, daisTop + 2.6f, 99.85f, 101.2f);
            // mirror on its stand, two flasks
            NBoxMM(mWoodD, midX - 0.55f, midX + 0.55f, daisTop, daisTop + 0.42f, 99.55f, 99.82f, 1.4f, false);
            // The mirror is centred 0.32 above the top of its stand, which is at daisTop + 0.42.
            Part(r, "mirror", Disc(0.24f, 20), mBrass, new Vector3(midX, daisTop + 0.74f, 99.66f), Quaternion.Euler(-78f, 0f, 0f), false);
            NBox(mWoodD, new Vector3(midX, daisTop + 0.47f, 99.7f), new Vector3(0.32f, 0.1f, 0.12f), 1f, false);
            // The profile is (radius, height) pairs: from the axis at the base out to a 0.065
            // belly, in to a 0.025 neck, out to a 0.036 lip, and back to the axis at 0.19. It
            // starts and ends on the axis, and one mesh is shared by both flasks.
            Mesh flaskMesh = Lathe(new Vector2[]{new Vector2(0f, 0f), new Vector2(0.05f, 0f), new Vector2(0.065f, 0.07f), new Vector2(0.03f, 0.13f), new Vector2(0.025f, 0.17f), new Vector2(0.036f, 0.19f), new Vector2(0f, 0.19f)}, 12, 1f, new Vector4(0f, 0f, 1f, 1f));
            foreach (float side in new float[]{-1f, 1f}) {
                // The flasks stand on the stand's top, at x ± 0.38 inside its ±0.55 width and at z
                // 99.68 within 99.55..99.82.
                Part(r, "flask", flaskMesh, mPaperLit, new Vector3(midX + side * 0.38f, daisTop + 0.42f, 99.68f), Quaternion.identity, false);
            }
            // candle stands, wall banners and floor lamps
            foreach (float side in new float[]{-1f, 1f}) {
                Vector3 stand = new Vector3(midX + side * 2.3f, daisTop, 99.85f);
                // The stand pieces stack as foot 0..0.06, rod 0..1.1, tray 1.095..1.125 and candle
                // 1.125..1.295. The flame goes just above, at 1.3.
                NBox(mIron, stand + up * 0.55f, new Vector3(0.05f, 1.1f, 0.05f), 1f, false);
                NBox(mIron, stand + up * 0.03f, new Vector3(0.26f, 0.06f, 0.26f), 1f, false);
                NBox(mIron, stand + up * 1.11f, new Vector3(0.18f, 0.03f, 0.18f), 1f, false);
                NBox(mPaperLit, stand + up * 1.21f, new Vector3(0.05f, 0.17f, 0.05f), 1f, false);
                AddFlame(r, stand + up * 1.3f, 0.09f, 0.2f, false);
                // The banners hang 0.02 in front of the inner north wall, 1.3 wide and spanning FY
                // + 1..FY + 3.7.
                NQR(mBannerN, new Vector3(midX + side * 4f - 0.65f, FY + 1f, inN - 0.02f), new Vector3(midX + side * 4f + 0.65f, FY + 1f, inN - 0.02f), new Vector3(midX + side * 4f + 0.65f, FY + 3.7f, inN - 0.02f), new Vector3(midX + side * 4f - 0.65f, FY + 3.7f, inN - 0.02f), Vector3.back, Recon.Full);
                // The floor lamps stand near the front wall, at x 290.1 and 299.9.
                Vector3 lamp = new Vector3(midX + side * 4.9f, FY, 91.5f);
                NBox(mWoodD, lamp + up * 0.1f, new Vector3(0.5f, 0.2f, 0.5f), 1f, false);
                NBox(mPaperGlow, lamp + up * 0.78f, new Vector3(0.42f, 1.16f, 0.42f), 1f, false);
                NBox(mWoodD, lamp + up * 1.4f, new Vector3(0.52f, 0.08f, 0.52f), 1f, true);
                // The corner posts at ±0.22 sit just outside the glowing box's 0.21 half-width.
                // They run 1.2 tall, from 0.18 to 1.38.
                foreach (float ox in new float[]{-0.22f, 0.22f}) {
                    foreach (float oz in new float[]{-0.22f, 0.22f}) {
                        NBox(mWoodD, lamp + new Vector3(ox, 0.78f, oz), new Vector3(0.045f, 1.2f, 0.045f), 1f, false);
                    }
                }
                Col(r, "naka_andon", lamp + up * 0.7f, new Vector3(0.5f, 1.4f, 0.5f), 0f);
            }
            // The crest spans daisTop + 3.2..3.85 on the back wall, above the cabinet ridge at
            // daisTop + 3.
            NQR(mCrestN, new Vector3(midX - 0.55f, daisTop + 3.2f, inN - 0.02f), new Vector3(midX + 0.55f, daisTop + 3.2f, inN - 0.02f), new Vector3(midX + 0.55f, daisTop + 4.3f - 0.45f, inN - 0.02f), new Vector3(midX - 0.55f, daisTop + 4.3f - 0.45f, inN - 0.02f), Vector3.back, Recon.Full);
            // offering box
            NBoxMM(mWoodP, midX - 0.8f, midX + 0.8f, FY, FY + 0.62f, 92.6f, 93.4f, 1.2f, false);
            // Six slats sit 0.28 apart from midX - 0.7 to midX + 0.7 on the box top. They are
            // centred at FY + 0.66 and stand proud of the top at FY + 0.62.
            for (int sl = 0; sl < 6; sl++) {
                NBox(mWoodD, new Vector3(midX - 0.7f + sl * 0.28f, FY + 0.66f, 93f), new Vector3(0.1f, 0.08f, 0.86f), 1f, false);
            }
            // The front rail sits 0.01 in front of the box face at 92.6.
            NBox(mWoodD, new Vector3(midX, FY + 0.31f, 92.59f), new Vector3(1.7f, 0.1f, 0.06f), 1f, false);
            // The collider's top at FY + 0.7 includes the slats.
            ColMM(r, "naka_offer", midX - 0.8f, midX + 0.8f, FY, FY + 0.7f, 92.6f, 93.4f);
            // ceiling and its beams
            NFloor(mWoodD, inW, inE, inS, inN, WT - 0.02f, 1.6f, true);
            // Beams at x 292, 295 and 298 hang from WT - 0.38 to WT - 0.02 and run the hall depth
            // less 0.4.
            foreach (float bx in new float[]{hallW + 3f, midX, hallE - 3f}) {
                NBox(mWoodD, new Vector3(bx, WT - 0.2f, (hallS + hallN) / 2f), new Vector3(0.3f, 0.36f, hallN - hallS - 0.4f), 1.4f, true);
            }
            // The ceiling collider is a 0.3 slab above WT over the whole footprint.
            ColMM(r, "naka_ceiling", hallW, hallE, WT, WT + 0.3f, hallS, hallN);
            GameObject lightGo = new GameObject("naka_hall_light");
            lightGo.transform.SetParent(r, false);
            // The light hangs 2.3 above the floor, in front of the dais.
            lightGo.transform.position = new Vector3(midX, FY + 2.3f, 98.7f);
            NakaHallLight = lightGo.AddComponent<Light>();
            NakaHallLight.type = LightType.Point;
            NakaHallLight.range = 11f;
            NakaHallLight.intensity = 1.1f;
            NakaHallLight.color = new Color(1f, 0.74f, 0.46f);
            NakaHallLight.shadows = LightShadows.None;
            // stylobate colliders around the hatch opening
            float hatchW = 290.80002f, hatchE = 294.4f, hatchS = 94.4f, hatchN = 99.2f;
            // The four blocks leave exactly the hatch rectangle 290.8..294.4 × 94.4..99.2 open
            // through the platform. The north block is only 0.08 thick (0.72..FY).
            ColMM(r, "naka_floorW", 288.2f, hatchW, 0f, FY, 88.6f, 102.2f);
            ColMM(r, "naka_floorE", hatchE, 301.8f, 0f, FY, 88.6f, 102.2f);
            ColMM(r, "naka_floorS", hatchW, hatchE, 0f, FY, 88.6f, hatchS);
            ColMM(r, "naka_floorN", hatchW, hatchE, 0.72f, FY, hatchN, 102.2f);
            // A 0.3 slab flush with the floor fills the hatch opening, and the returned collider
            // is kept in nCover.
            nCover = ColMM(r, "naka_hatch_cover", hatchW, hatchE, FY - 0.3f, FY, hatchS, hatchN);
            // The hatch and the stair are built before the interior batch is closed by the next
            // flush.
            BuildNakaHatch(r);
            BuildNakaStair(r);
            NFlush(r, "naka_interior", false);
            // The chamber gets its own child transform and its own flush. NakaChamberRoot is
            // assigned before BuildNakaChamber runs, so it is already set during that call.
            Transform chamber = new GameObject("naka_chamber").transform;
            chamber.SetParent(r, false);
            NakaChamberRoot = chamber;
            BuildNakaChamber(chamber);
            NFlush(chamber, "naka_chamber", false);
            // Float ToString() without a format uses the current culture, so decimal separators in
            // this line depend on the locale. The stair value is a fixed constant printed with two
            // decimals.
            EggNet.Log("NAKA shrine built: hall " + (hallE - hallW).ToString() + "x" + (hallN - hallS).ToString() + " m, hatch x " + hatchW.ToString() + ".." + hatchE.ToString() + " z " + hatchS.ToString() + ".." + hatchN.ToString() + ", stair tan " + 0.78048813f.ToString("0.00") + ", chamber " + 10f.ToString() + "x" + 18f.ToString() + "x" + 4.7f.ToString() + " m");
        }
    }
}
