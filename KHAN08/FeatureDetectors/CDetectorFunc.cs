/*
 * Finds point features along image edges. The input is smoothed with morphological open/close,
 * turned into a morphological gradient, thresholded at a gradient-weighted mean, and thinned along
 * rows and columns. BuildEdgeSegments then labels the remaining pixels into ordered point chains
 * held in the shared edges, activeEdges and pointIndexer fields. It drops short chains and joins
 * chains whose ends lie close together. For each remaining chain, GenerateFeatures turns the local
 * orientation of every point into a signal and takes its first intrinsic mode by spline-envelope
 * sifting. It keeps points where sign changes of that mode cluster, after several pruning passes,
 * and these fields are rebuilt on every GetFeatures call before features are generated.
 */
using System;
using System.Windows.Forms;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using DotNetMatrix;

using Emgu.CV;				// For the EMGU magic
using Emgu.CV.Structure;
using Emgu.CV.CvEnum;
using Emgu.CV.UI;

using System.Drawing;		// For the Point class type

namespace FeatureDetectors
{
    public class CDetectorFunc:CDetector
    {
        /// <summary>
        /// Ordered point chains indexed by label. Slot 0 stays null because label 0 means
        /// unlabelled, and merged or removed chains leave a null slot so other labels keep their
        /// positions.
        /// </summary>
        public List<List<KHANPoint>> edges;
        /// <summary>
        /// Labels of chains still in use; only these are drawn, joined and turned into features.
        /// </summary>
        public HashSet<int> activeEdges;
        /// <summary>
        /// Chain label per pixel, indexed [row, column] like the image data; 0 means the pixel
        /// belongs to no chain.
        /// </summary>
        public int[,] pointIndexer;
        public Khan08.OptionsDialog optionsDialog;

        public override string detectorName { get { return "KHAN08"; } }

        CDetectorOptions options_;

        public override CDetectorOptions options
        {
            get
            {
                return options_;
            }
            protected set
            {
                options_ = value;
            }
        }

        /// <summary>
        /// Source of the random base colour given to each chain by DrawEdge.
        /// </summary>
        public Random rand = new Random();

        public CDetectorFunc()
        {
            options = new KHANOptions();
            // The dialog gets the same options instance that GetFeatures reads, so values set
            // there are used on the next call.
            optionsDialog = new Khan08.OptionsDialog((KHANOptions)options);
        }


        public override DialogResult ShowOptionsDialog()
        {
            if (optionsDialog != null)
            {
                // Shown modeless, so the call returns at once and the result is OK whatever the
                // user does.
                optionsDialog.Show();
                optionsDialog.Activate();
            }
            return DialogResult.OK;
        }

        public override FeatureDetectors.Feature[] GetFeatures(Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> image)
        {
            // The unfiltered input is kept for the overlay and for the intensity test in
            // GenerateFeatures, because the image variable is reassigned below.
            Image<Gray, byte> origImage = image.Clone();

            //3.1. Construct gradient image
            StructuringElementEx kernel = new StructuringElementEx(3, 3, 1, 1, CV_ELEMENT_SHAPE.CV_SHAPE_RECT);

            // Open-then-close and close-then-open with a 3×3 square are averaged, smoothing both
            // bright and dark specks before the gradient.
            Image<Gray, byte> opening = image.MorphologyEx(kernel, CV_MORPH_OP.CV_MOP_OPEN, 1);
            opening = opening.MorphologyEx(kernel, CV_MORPH_OP.CV_MOP_CLOSE, 1);

            Image<Gray, byte> closing = image.MorphologyEx(kernel, CV_MORPH_OP.CV_MOP_CLOSE, 1);
            closing = closing.MorphologyEx(kernel, CV_MORPH_OP.CV_MOP_OPEN, 1);

            image = opening / 2 + closing / 2;
            // Morphological gradient (dilation minus erosion) is high where intensity changes.
            image = image.MorphologyEx(kernel, CV_MORPH_OP.CV_MOP_GRADIENT, 1);

            if (((KHANOptions)options).showGradientImage)
                ShowImage(image, "");

            // 1×3 and 3×1 kernels holding -1, 0, 1 with centred anchors give horizontal and
            // vertical central differences of the gradient image.
            float[,] cmp1matrix = new float[1,3];
            cmp1matrix[0, 0] = -1;
            cmp1matrix[0, 2] =  1;

            float[,] cmp2matrix = new float[3, 1];
            cmp2matrix[0, 0] = -1;
            cmp2matrix[2, 0] =  1;

            var kernel1 = new ConvolutionKernelF(cmp1matrix, new Point(1, 0));
            var kernel2 = new ConvolutionKernelF(cmp2matrix, new Point(0, 1));

            Image<Gray, float> imageConv1 = image.Convolution(kernel1);
            Image<Gray, float> imageConv2 = image.Convolution(kernel2);

            // Only the stronger of the two directional responses, by size, is kept as the weight
            // for each pixel.
            imageConv1 = imageConv1.AbsDiff(new Gray(0)).Max(imageConv2.AbsDiff(new Gray(0)));

            float weightedSum = 0,
                  sum = 0;

            // T = Σ w·g / Σ w, where each gradient value g is weighted by the stronger derivative
            // magnitude w, so pixels on steep slopes decide the threshold; the loops leave out the
            // last column and row. Example: g = 10 with w = 1 and g = 50 with w = 3 give T = (10 +
            // 150) / 4 = 40.
            for (int i = 0; i < image.Width - 1; i++)
                for (int j = 0; j < image.Height - 1; j++)
                {
                    weightedSum += imageConv1.Data[j, i, 0] * image.Data[j, i, 0];
                    sum += imageConv1.Data[j, i, 0];
                }

            // A zero weight sum, as for a flat gradient image, gives T = 0.
            float T = (sum != 0) ? weightedSum / sum : 0; //получаем X-усредненное значение интенсивности по всем направлениям

            // Pixels above T become 255 and the rest 0.
            image = image.ThresholdBinary(new Gray(T), new Gray(255));

            // Row thinning reads the unchanged image. Each foreground pixel marks itself and
            // clears wh/2 pixels on each side, so a pixel survives only if no foreground pixel
            // lies within wh/2 columns to its right, since that later pixel clears it. Example:
            // wh/2 = 1 and a run at columns 3..6 leave only column 6. With wh below 2 nothing is
            // cleared.
            Image<Gray, byte> stressTh = image.Clone();

            for (int i = 0; i < stressTh.Height; i++)
                for (int j = 0; j < stressTh.Width; j++)
                    if (image.Data[i, j, 0] != 0)
                    {
                        stressTh.Data[i, j, 0] = 255;
                        for (int k = 1; k <= ((KHANOptions)options).wh / 2; k++)
                        {
                            if (j - k >= 0)
                                stressTh.Data[i, j - k, 0] = 0;
                            if (j + k < image.Width)
                                stressTh.Data[i, j + k, 0] = 0;
                        }
                    }
                    

            // The same thinning down each column: a pixel survives only if no foreground pixel
            // lies within wh/2 rows below it.
            Image<Gray, byte> stressTh2 = image.Clone();

            for (int i = 0; i < stressTh2.Height; i++)
                for (int j = 0; j < stressTh2.Width; j++)
                    if (image.Data[i, j, 0] != 0)
                    {
                        stressTh2.Data[i, j, 0] = 255;
                        for (int k = 1; k <= ((KHANOptions)options).wh / 2; k++)
                        {
                            if (i - k >= 0)
                                stressTh2.Data[i - k, j, 0] = 0;
                            if (i + k < image.Height)
                                stressTh2.Data[i + k, j, 0] = 0;
                        }
                    }

            // The union of both thinned images is the edge map used from here on.
            image = stressTh.Max(stressTh2);

            if (((KHANOptions)options).showEdges)
                ShowImage(origImage + image, "");

            //получили контуры
            BuildEdgeSegments(image);

            // BuildEdgeSegments has filled the edge fields and zeroed in image the pixels of
            // chains it dropped, so this drawing shows only kept chains.
            if (((KHANOptions)options).showEdgeSegments)
            {
                Image<Bgr, byte> image2 = image.Convert<Bgr, byte>();
                int index = 0;
                foreach (int activeIndex in activeEdges)
                    DrawEdge(edges[activeIndex], image2, index++);
                ShowImage(image2, "");
            }

            List<Feature> features = new List<Feature>();
            // Each active chain is tested against origImage, so the extremum check uses raw
            // intensities, not the edge map.
            foreach (int activeIndex in activeEdges)
                features.AddRange(GenerateFeatures(edges[activeIndex], origImage));

            return features.ToArray();
        }

        public void ShowImageInWindow(ImageForm imgWnd, Image<Gray, byte> image)
        {
           imgWnd.PicBox.Image = image;
           imgWnd.Show();
        }

        public void ClearScreen(ImageForm imgWnd)
        {
           // Replaces the picture with a white one of the same size; the current picture must be
           // an Image<Bgr, byte> for the cast.
           Image<Bgr, byte> image = (Image<Bgr, byte>)imgWnd.PicBox.Image;
           imgWnd.PicBox.Image = new Image<Bgr, byte>(image.Width, image.Height, new Bgr(255, 255, 255));
        }

        //рисуем полилинию на форме
        public void ShowPoints(ImageForm imgWnd, Point[] pts, Bgr bgr)
        {
           Image<Bgr, byte> image = (Image<Bgr, byte>)imgWnd.PicBox.Image;
           // Draws an open polyline of width 1 directly into the picture already in the window.
           image.DrawPolyline(pts, false, bgr, 1);
        }

        //превращаем список точек в полилинию и рисуем
        public void ShowPoints(int[] xs, float[] ys, ImageForm imgWnd, Bgr bgr)
        {
            // Plot mapping: x is scaled by 5 and y flipped around 150 with scale 50. Here each xs
            // value is both the x position and the index into ys. Example: xs[i] = 3 with ys[3] =
            // 0.4 gives point (15, 130).
            Point[] pts = new Point[xs.Length];
            for (int i = 0; i < xs.Length; i++)
                pts[i] = new Point(xs[i] * 5, 150 - (int)(ys[xs[i]] * 50));

            ShowPoints(imgWnd, pts, bgr);
        }

        //превращаем список точек в полилинию и рисуем
        public void ShowPoints(float[] xs, float[] ys, ImageForm imgWnd, Bgr bgr)
        {
            // Same mapping, but xs and ys are paired by position, so ys needs at least xs.Length
            // entries.
            Point[] pts = new Point[xs.Length];
            for (int i = 0; i < xs.Length; i++)
                pts[i] = new Point((int)(xs[i] * 5), 150 - (int)(ys[i] * 50));

            ShowPoints(imgWnd, pts, bgr);
        }

        //из контура получаем признаки
        public Feature[] GenerateFeatures(List<KHANPoint> edge, Image<Gray, byte> image)
        {
            // Every chain point's orientation forms a 1-D signal. Points are kept where sign
            // changes of its first intrinsic mode are dense, then pruned by neighbourhood spread,
            // by a 3×3 intensity test and by spacing.
            int edgeLength = edge.Count;

            float[] x = new float[edgeLength], y = new float[edgeLength], ys = new float[edgeLength];

            for (int i = 0; i < edgeLength; i++)
            {
                // Besides returning the angle, UpdateTheta stores it on the point.
                y[i] = UpdateTheta(edge, i); //обновляем theta
                x[i] = i; //следим за шагом
            }

            // The first intrinsic mode is the fastest oscillation left by sifting; its sign
            // changes are counted below.
            float[] IMF1 = EMD1dIMF1(y, null);

            int z = ((KHANOptions)options).z;
            var indices = new HashSet<int>();
            int zeroPointsCount = 0;

            // The test is a strict product < 0, so a sample that is exactly 0 counts as no
            // crossing on either side.
            for (int i = 0; i < edgeLength - 1; i++)
                if (IMF1[i] * IMF1[i + 1] < 0)
                    zeroPointsCount++;

            // X is a fraction of all crossings on the chain, so the bar scales with the chain.
            // Example: 40 crossings and a ratio of 0.1 give X = 4, so a point needs at least 5
            // crossings in its window.
            float X = ((KHANOptions)options).zeroCroosRatio * zeroPointsCount;

            var N = new int[edgeLength];
            var mx = new float[edgeLength];

            for (int i = 0; i < edgeLength; ++i)
            {
                // The window covers pairs (j, j+1) from i - z/2 to i + z/2 - 1, clipped to the
                // chain. For z = 10 and i = 20 that is the ten pairs starting at 15 through 24.
                for (int j = Math.Max(0, i - z / 2); j <= Math.Min(edgeLength - 2, i + z / 2 - 1); ++j)
                    if (IMF1[j] * IMF1[j + 1] < 0) N[i]++;

                // N holds the count for every point, candidate or not, because the pruning below
                // compares these counts.
                if (N[i] > X) indices.Add(i);
            }

            //шаг 2 - выкидываем ложные экстремумы
            int zcS = ((KHANOptions)options).zcS;
            // mx[i] sums distances from point i to points within zcS/2 on either side that have at
            // least one crossing. Points on a tight bend lie closer together in the plane than on
            // a straight stretch, so they get smaller sums.
            for (int i = 0; i < edgeLength; ++i)
                for (int j = Math.Max(0, i - zcS / 2); j <= Math.Min(edgeLength - 1, i + zcS / 2); ++j)
                    if (N[j] != 0)
                        mx[i] += Distance(edge[i], edge[j]);

            int[] localMax = indices.ToArray();

            // For each window, the minimum mx is taken over all its points. Points with the same
            // count as the centre and a larger mx are dropped, so among equal counts only those at
            // the minimum stay. Removing a non-candidate leaves the set unchanged.
            for (int i = 0; i < edgeLength; ++i)
            {
                float min = 99999;
                for (int j = Math.Max(0, i - zcS / 2); j <= Math.Min(edgeLength - 1, i + zcS / 2); ++j)
                    min = Math.Min(mx[j], min);

                for (int j = Math.Max(0, i - zcS / 2); j <= Math.Min(edgeLength - 1, i + zcS / 2); ++j)
                    if ((N[i] == N[j]) && (mx[j] > min))
                        indices.Remove(j);
            }

            // Removals walk an array copy because indices changes inside the loop.
            localMax = indices.ToArray();

            // Only candidates whose original intensity is a 3×3 extremum stay.
            for (int i = 0; i < localMax.Length; ++i)
                if (!IsLocalExtremum(edge[localMax[i]].ToPoint(), image))
                    indices.Remove(localMax[i]);
            
            localMax = indices.ToArray();

            // Spacing pass in the order of localMax: a candidate closer than pixelDistance to the
            // last kept one is dropped, and its slot takes the kept index. The next candidate is
            // then measured against that same point. Example: with |AB| < d and |AC| ≥ d, B is
            // dropped, and C is tested against A and kept.
            float pixelDistance = ((KHANOptions)options).pixelDistance;
            for (int i = 1; i < localMax.Length; ++i)
                if (Distance(edge[localMax[i]], edge[localMax[i - 1]]) < pixelDistance)
                {
                    indices.Remove(localMax[i]);
                    localMax[i] = localMax[i - 1];
                }

            // Each remaining index yields one Feature through ToFeature.
            Feature[] features = new Feature[indices.Count];
            int k = 0;
            foreach (int point in indices)
                features[k++] = edge[point].ToFeature();

            return features;
        }

        public float Distance(KHANPoint p1, KHANPoint p2)
        {
            return (float)(Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2)));
        }

        public bool IsLocalExtremum(Point p, Image<Gray, byte> image)
        {
            // Walks the 3×3 neighbourhood, clipped at the borders, with a running min and max. It
            // returns false as soon as the centre lies strictly between them; ties count as
            // extremum, so a flat patch gives true. Example: neighbours 10 and 50 around a centre
            // of 30 give false. p itself must lie inside the image.
            byte min = 255, max = 0;
            for (int i = Math.Max(0, p.X - 1); i <= Math.Min(image.Width - 1, p.X + 1); i++)
            for (int j = Math.Max(0, p.Y - 1); j <= Math.Min(image.Height - 1, p.Y + 1); j++)
            {
                min = Math.Min(min, image.Data[j, i, 0]);
                max = Math.Max(max, image.Data[j, i, 0]);
                if (image.Data[p.Y, p.X, 0] > min && image.Data[p.Y, p.X, 0] < max) return false;
            }

            return true;
        }

        /// <summary>
        /// One raster pass labels connected pixels. Label 0 means unassigned, so index 0 is kept
        /// empty and the first edge created gets index 1.
        /// </summary>
        public void BuildEdgeSegments(Image<Gray, byte> image)
        {
            // Rebuilt on each call. The null at slot 0 makes edges.Count the next free label.
            edges = new List<List<KHANPoint>>();
            edges.Add(null);
            // A new int array is zero-filled, so every pixel starts unlabelled.
            pointIndexer = new int[image.Height, image.Width];
            activeEdges = new HashSet<int>();

            //обрабатываем изображение
            for (int i = 0; i < image.Height; i++)
                for (int j = 0; j < image.Width; j++)
                    if (pointIndexer[i, j] == 0 && image.Data[i, j, 0] != 0) //если точку ещё не обработали и она является частью контура
                    {
                        // The pixel first joins its left neighbour's chain. AddPointToSegment may
                        // still start a new chain if the pixel touches neither end, overwriting
                        // the label set here.
                        if (j > 0 && pointIndexer[i, j - 1] != 0) //если левая соседняя точка является частью обработанного контура
                        {
                            pointIndexer[i, j] = pointIndexer[i, j - 1];
                            AddPointToSegment(pointIndexer[i, j - 1], new KHANPoint(j, i));
                        };

                        //три соседние точки сверху
                        if (i > 0)
                        {
                            // If the pixel already has a label, a labelled up-left neighbour means
                            // two chains meet here and they are merged; otherwise the pixel joins
                            // that chain.
                            if (j > 0 && pointIndexer[i - 1, j - 1] != 0) //левая верхняя соседняя точка является частью обработанного контура
                                if (pointIndexer[i, j] != 0) MergeEdges(pointIndexer[i, j], pointIndexer[i - 1, j - 1]);
                                else
                                {
                                    pointIndexer[i, j] = pointIndexer[i - 1, j - 1];
                                    AddPointToSegment(pointIndexer[i - 1, j - 1], new KHANPoint(j, i));
                                };

                            // The upper and upper-right neighbours are consulted only when the
                            // pixel to the right is background or the pixel is in the last column.
                            // The short-circuit keeps j + 1 in range.
                            if (j == image.Width - 1 || image.Data[i, j + 1, 0] == 0) //справа ничего нет
                            {
                                if (pointIndexer[i - 1, j] != 0) //верхняя соседняя точка является частью обработанного контура
                                    if (pointIndexer[i, j] != 0) MergeEdges(pointIndexer[i, j], pointIndexer[i - 1, j]);
                                    else
                                    {
                                        pointIndexer[i, j] = pointIndexer[i - 1, j];
                                        AddPointToSegment(pointIndexer[i - 1, j], new KHANPoint(j, i));
                                    };

                                if (j < image.Width - 1 && pointIndexer[i - 1, j + 1] != 0) //правая верхняя соседняя точка является частью обработанного контура
                                    if (pointIndexer[i, j] != 0) MergeEdges(pointIndexer[i, j], pointIndexer[i - 1, j + 1]);
                                    else
                                    {
                                        pointIndexer[i, j] = pointIndexer[i - 1, j + 1];
                                        AddPointToSegment(pointIndexer[i - 1, j + 1], new KHANPoint(j, i));
                                    };
                            }
                        }

                        // A pixel still unlabelled after all checks starts a new chain.
                        if (pointIndexer[i, j] == 0) //не добавили точку не к одному из обработанных контуров
                            CreateLineSegment(new KHANPoint(j, i));
                    }


            //выкидываем короткие контуры
            int[] toFilter = activeEdges.ToArray();
            // Labels are copied first because RemoveEdge changes activeEdges during the loop.
            // Chains shorter than N points are erased from both the labels and the image.
            foreach (int edge in toFilter)
                if (edges[edge].Count < ((KHANOptions) options).N)
                    RemoveEdge(edge, image);

            // Joining runs after filtering, so only chains of at least N points take part.
            JoinLineSegments();
        }

        //Соединяем концы контуров
        public void JoinLineSegments()
        {
            // Each pair of active chains is compared once. A chain merged into another is marked
            // -1 in this copy and skipped afterwards.
            int[] toCheck = activeEdges.ToArray();
            float joinDistance = ((KHANOptions)options).joinDistance;
            for (int i = 0; i < toCheck.Length - 1; ++i)
                for (int j = i + 1; j < toCheck.Length; ++j)
                {
                    if (i == j || toCheck[i] < 0 || toCheck[j] < 0) continue;
                    //смотрим на концы контуров
                    int index1 = toCheck[i], index2 = toCheck[j];
                    // Lengths are reread for each pair because a merge into index1 lengthens that
                    // chain and moves its end.
                    int edge1Length = edges[index1].Count, edge2Length = edges[index2].Count;
                    // First case: the end of chain 1 lies within joinDistance of the start or end
                    // of chain 2, and chain 2 is appended to chain 1. MergeEdges reverses chain 2
                    // only when both tails are within one pixel in each axis.
                    if (Distance(edges[index1][edge1Length - 1], edges[index2][0]) <= joinDistance ||
                        Distance(edges[index1][edge1Length - 1], edges[index2][edge2Length - 1]) <= joinDistance) //совхождение
                    {
                        MergeEdges(index1, index2);
                        toCheck[j] = -1;
                    }
                    else
                    if (Distance(edges[index2][edge2Length - 1], edges[index1][edge1Length - 1]) <= joinDistance ||
                        Distance(edges[index2][edge2Length - 1], edges[index1][0]) <= joinDistance) //аналогично
                    {
                        // Reached only when the first test fails, so this merges when the end of
                        // chain 2 lies near the start of chain 1. Chain 1 is appended to chain 2,
                        // and marking i makes every later j skip.
                        MergeEdges(index2, index1);
                        toCheck[i] = -1;
                    }
                }
        }

        public void CreateLineSegment(KHANPoint point)
        {
            // The new label is edges.Count, the position the new list takes in the next line. The
            // label also goes into activeEdges and onto the pixel.
            pointIndexer[point.Y, point.X] = edges.Count;
            edges.Add(new List<KHANPoint>());
            activeEdges.Add(pointIndexer[point.Y, point.X]);
            edges[pointIndexer[point.Y, point.X]].Add(point);
        }

        public void AddPointToSegment(int edgeIndex, KHANPoint point)
        {
            // Chains grow only at their tail. A point touching the first point (8-neighbour)
            // reverses the chain so that point becomes the new tail; a point touching neither end
            // starts its own chain and leaves edgeIndex unchanged. Example: chain
            // (5,2),(6,2),(7,2) and point (4,3) becomes (7,2),(6,2),(5,2),(4,3).
            KHANPoint last = edges[edgeIndex].Last();
            KHANPoint first = edges[edgeIndex][0];

            if (Math.Abs(point.X - first.X) <= 1 && Math.Abs(point.Y - first.Y) <= 1)
            {
                edges[edgeIndex].Reverse();
            }
            else
            if (Math.Abs(point.X - last.X) > 1 || Math.Abs(point.Y - last.Y) > 1)
            {
                CreateLineSegment(point);
                return;
            }
            
            edges[edgeIndex].Add(point);
            pointIndexer[point.Y, point.X] = edgeIndex;
        }

        public void MergeEdges(int e1, int e2) //тупо склеиваем 2 контура 
        {
            // An equal label means both sides already belong to one chain. Both labels must refer
            // to live, non-null chains.
            if (e1 == e2) return; //уже объединили

            KHANPoint last1 = edges[e1].Last();
            KHANPoint last2 = edges[e2].Last();
            KHANPoint first2 = edges[e2][0];

            // If the two tails touch, e2 is reversed so its tail meets e1's tail and the joined
            // list stays in walking order; otherwise it is appended as is.
            if (Math.Abs(last1.X - last2.X) <= 1 && Math.Abs(last1.Y - last2.Y) <= 1)
            {
                edges[e2].Reverse();
            }

            edges[e1].AddRange(edges[e2]);
            // e2's pixels are relabelled so later neighbour lookups land on the merged chain.
            foreach (KHANPoint e in edges[e2])
            {
                pointIndexer[e.Y, e.X] = e1;
            }
            // The slot is nulled, not removed, so other labels keep their positions.
            edges[e2] = null;
            activeEdges.Remove(e2);
        }

        public void RemoveEdge(int edgeIndex, Image<Gray, byte> image)
        {
            // The label leaves activeEdges before the null check, so it is removed even when its
            // list is already null.
            activeEdges.Remove(edgeIndex);
            if (edges[edgeIndex] == null) return;
            // Pixels are cleared both in pointIndexer and in the image passed in, which in
            // GetFeatures is the edge map drawn afterwards.
            foreach (KHANPoint e in edges[edgeIndex])
            {
                pointIndexer[e.Y, e.X] = 0;
                image.Data[e.Y, e.X, 0] = 0;
            }
            edges[edgeIndex] = null;
        }

        //рисуем контур
        public void DrawEdge(List<KHANPoint> edge, Image<Bgr, byte> img, int index)
        {
            // Interior points get 128 plus half the base channel scaled by position, so the shade
            // rises from about 128 toward 128 + channel/2 along the chain. Example: channel 200,
            // 10 points, i = 5 gives 128 + 200·5/10/2 = 178. Each point is drawn as a zero-length
            // segment.
            Bgr color = new Bgr(rand.NextDouble() * 255, rand.NextDouble() * 255, rand.NextDouble() * 255);
            for (int i = 1; i < edge.Count - 1; i++)
            {
                Bgr col = new Bgr(128 + color.Blue * i / edge.Count / 2,
                                  128 + color.Green * i / edge.Count / 2,
                                  128 + color.Red * i / edge.Count / 2);
                img.Draw(new LineSegment2D(edge[i].ToPoint(), edge[i].ToPoint()), col, 1);
            }

            // The start point is white and the end point Bgr(0,255,255), showing the chain's
            // direction; for a one-point chain the end colour overwrites the start.
            img.Draw(new LineSegment2D(edge[0].ToPoint(), edge[0].ToPoint()), new Bgr(255, 255, 255), 1);
            img.Draw(new LineSegment2D(edge[edge.Count - 1].ToPoint(), edge[edge.Count - 1].ToPoint()), new Bgr(0, 255, 255), 1);
        }

        public GeneralMatrix FunctionM(List<KHANPoint> edge, int index)
        {
            int s = ((KHANOptions)options).s;
            // The half-width is clipped to the points available on both sides, so the window stays
            // centred inside the chain. At either end s becomes 0 and the matrix is all zeros.
            s = Math.Min(s, Math.Min(edge.Count - index - 1, index));

            float cof = 1.0f / (2 * s + 1);

            float M00 = 0, M01 = 0, M11 = 0, mu = 0, mv = 0;

            for (int i = index - s; i <= index + s; i++)
            {
                if (i < 0 || i >= edge.Count) continue;
                M00 += edge[i].X * edge[i].X;
                M11 += edge[i].Y * edge[i].Y;
                M01 += edge[i].X * edge[i].Y;
                mu += edge[i].X;
                mv += edge[i].Y;
            }

            M00 *= cof;
            M11 *= cof;
            M01 *= cof;
            mu *= cof;
            mv *= cof;

            // The result is the 2×2 covariance of the window's coordinates: mean of products minus
            // product of means. Example: points (0,0),(1,1),(2,2) around index 1 with s = 1 give
            // 2/3 in every entry.
            GeneralMatrix result = new GeneralMatrix(2, 2);

            result[0, 0] = M00 - mu * mu;
            result[0, 1] = M01 - mu * mv;
            result[1, 0] = result[0, 1];
            result[1, 1] = M11 - mv * mv;

            return result;
        }

        public float UpdateTheta(List<KHANPoint> edge, int index)
        {
            GeneralMatrix result = FunctionM(edge, index);
            EigenvalueDecomposition eig = result.Eigen();

            // lambda is the first real eigenvalue the decomposition reports; the symmetric 2×2
            // input has only real eigenvalues.
            double lambda = 0;
            if (eig.RealEigenvalues.Length > 0)
                lambda = eig.RealEigenvalues[0];

            // For eigenvalue lambda, (a01, lambda − a00) is an eigenvector, so theta is that
            // direction folded into [0, π/2]. A zero off-diagonal gives π/2. Example: the all-2/3
            // matrix has eigenvalues 0 and 4/3, and either gives |atan(±1)| = π/4.
            double theta = Math.PI * 0.5;
            if (result[0, 1] != 0) theta = Math.Abs(Math.Atan((lambda - result[0, 0]) / result[0, 1]));
            return (float)(edge[index].theta = theta);
        }

        public float[] EMD1dIMF1(float[] signal, ImageForm imgWnd) 
        {
            //инициализация
            float[] h = signal.ToArray();
            int N = signal.Length;

            float max = 0;
            foreach (var e in signal)
            {
                max = Math.Max(max, Math.Abs(e));
            }

            // t starts as a copy of the signal and is replaced by each sifting result.
            float[] t = h.ToArray(); //t = Y - h; поскольку h = Y, то t = h

            int MaxIterations = 100;
            int iter = 0;
            // Each pass fits splines through the maxima and minima and subtracts their mean.
            // Passes stop after 100, when too few extrema remain, or when si drops to 0.3 or
            // below; si starts at 1, so one pass is always tried.
            float si = 1;
            //цикл просеивания, для выделения IMF
            while (si > 0.3 && iter++ < MaxIterations)
            {
                float[][] extrema = GetPeaks(t);
                // GetPeaks returns null for three or fewer extrema (ends included), and t is then
                // returned as left by the previous pass.
                if (extrema == null)
                {
                    break;
                }

                float[] index = new float[N];
                for (int i = 0; i < N; i++)
                    index[i] = i;

                // The mean of the two envelopes does not depend on which is called tmin or tmax;
                // GetPeaks lists maxima first.
                float[] tmin = Spline(extrema[0], extrema[1], index);
                float[] tmax = Spline(extrema[2], extrema[3], index);
                //находим верхние и нижние огибающие
                float[] tmean = new float[N];
                float[] h1 = new float[N];

                si = 0;
                float crit1 = 0.0f, crit2 = 0.0f;

                for (int i = 0; i < N; i++)
                {
                    tmean[i] = (tmin[i] + tmax[i]) /2.0f;
                    h1[i] = t[i] - tmean[i];

                    // si sums mean²/(t² + 1e−7) over all samples; the small term avoids division
                    // by zero where t is 0.
                    si += ((tmean[i] * tmean[i]) / ((t[i] * t[i]) + 1e-07f));
                }

                t = h1;
            }

            return t;
        }

        public float[][] GetPeaks(float[] signal)
        {
            int length = signal.Length;
            // diff[i] is the sign of the step from i to i+1. Entries from length−1 on stay 0, so
            // the last step is compared against 0.
            short[] diff = new short[length + 1];
            for (int i = 0; i < length - 1; ++i)
            {
                diff[i] = (short)(Math.Sign(signal[i + 1] - signal[i]));
            }

            //находим экстремумы, length -- локальный, т.к. чекаем diff[0] и diff[length-1]
            var extrema = new List<int>();
            // Index 0 is always the first entry and length−1 the last.
            extrema.Add(0);
            // A flat step (diff 0) is an extremum at i when the slopes on both sides differ;
            // otherwise a sign change between steps i and i+1 marks i+1.
            for (int i = 1; i < length - 1; ++i)
            {
                if (diff[i] == 0)
                {
                    if (diff[i - 1] != diff[i + 1])
                    {
                        extrema.Add(i);
                    }
                }
                else if (diff[i] != diff[i + 1])
                {
                    extrema.Add(i + 1);
                }
            }
            if (extrema.Last() != length - 1) extrema.Add(length - 1);

            //нет экстремумов
            if (extrema.Count <= 3)
            {
                return null;
            }

            // Entries are taken to alternate between maxima and minima, starting with the kind of
            // entry 0, which is decided by comparing it with entry 1.
            bool firstIsMax = signal[extrema[0]] > signal[extrema[1]];
            var oddNumbers = extrema.Count % 2 != 0;

            //максимумы
            int max;
            // Sizes include padding so each envelope has points at x = 0 and x = length−1.
            // Example: four entries with the first a maximum give three maxima (two real plus a
            // padded end) and three minima (a padded start plus two real).
            if (!firstIsMax && oddNumbers) max = extrema.Count / 2 + 1 + 1;
            else max = extrema.Count / 2 + 1;

            //минимумы
            int min;
            if (firstIsMax && oddNumbers) min = extrema.Count / 2 + 1 + 1;
            else min = extrema.Count / 2 + 1;

            float[][] output = new float[4][];
            output[0] = new float[max]; //X-координаты максимумов
            output[1] = new float[max]; //Y-координаты максимумов
            output[2] = new float[min]; //X-координаты минимумов
            output[3] = new float[min]; //Y-координаты минимумов

            if (firstIsMax)
            {
                for (int i = 0; i < extrema.Count; i += 2)
                {
                    output[0][i / 2] = extrema[i];
                    output[1][i / 2] = signal[extrema[i]];
                }
                
                for (int i = 1; i < extrema.Count; i += 2)
                {
                    output[2][i / 2 + 1] = extrema[i];
                    output[3][i / 2 + 1] = signal[extrema[i]];
                }

                // Padded points copy the value of their neighbouring extremum, so each envelope
                // starts and ends flat.
                output[2][0] = 0;
                output[3][0] = output[3][1];

                if (oddNumbers)
                {
                    output[2][min - 1] = length - 1;
                    output[3][min - 1] = output[3][min - 2];
                }
                else
                {
                    output[0][max - 1] = length - 1;
                    output[1][max - 1] = output[1][max - 2];
                }
            }
            else
            {
                for (int i = 1; i < extrema.Count; i += 2)
                {
                    output[0][i / 2 + 1] = extrema[i];
                    output[1][i / 2 + 1] = signal[extrema[i]];
                }

                for (int i = 0; i < extrema.Count; i += 2)
                {
                    output[2][i / 2] = extrema[i];
                    output[3][i / 2] = signal[extrema[i]];
                }

                output[0][0] = 0;
                output[1][0] = output[1][1];

                if (!oddNumbers)
                {
                    output[2][min - 1] = length - 1;
                    output[3][min - 1] = output[3][min - 2];
                }
                else
                {
                    output[0][max - 1] = length - 1;
                    output[1][max - 1] = output[1][max - 2];
                }
            }

            return output;
        }

        public float[] Spline(int[] x, float[] y, float[] newx)
        {
            // Knots are positions in y: each x[i] picks the sample y[x[i]], so y must cover every
            // index in x.
            var xi = new float[x.Length];
            var yi = new float[x.Length];

            for (int i = 0; i < x.Length; ++i)
            {
                yi[i] = y[x[i]];
                xi[i] = x[i];
            }

            return Spline(xi, yi, newx);
        }

        //экстраполирование
        public float[] Spline(float[] xi, float[] yi, float[] newx)
        {
            // Each coefs row holds x_i, f_i and the linear, quadratic and cubic terms of the piece
            // starting at x_i.
            float[,] coefs = GetSplainFunctions(xi, yi);

            float[] result = new float[newx.Length];

            // count only moves forward, so newx must be ascending. Values before xi[0] extend the
            // first piece; from the last knot on, the last row has zero slope terms, so the value
            // stays at that knot's f.
            int count = 0;
            for (int i = 0; i < newx.Length; ++i)
            {
                while (count < xi.Length - 1 && newx[i] >= xi[count + 1]) ++count;

                var dx = newx[i] - coefs[count, 0];

                result[i] = coefs[count, 1] + coefs[count, 2] * dx
                    + coefs[count, 3] * dx * dx
                    + coefs[count, 4] * dx * dx * dx;
            }

            return result;
        }

        //интерполирование
        public float[,] GetSplainFunctions(float[] xi, float[] fi, bool nak = false)
        {
            // Natural cubic spline: second derivatives at the inner knots solve a tridiagonal
            // system and are 0 at both ends. xi must be strictly ascending, since h is used as a
            // divisor, and hold at least three knots.
            int N = xi.Length; //количество узлов
            int n = N - 1;
            float[] h = new float[n]; //расстояния между узлами
            //шаг расчета расстояния между узлами:
            for (int i = 0; i < n; ++i)
                h[i] = xi[i + 1] - xi[i];

            //ai, ci - коэффициенты, которые нам не нужно вычислять отдельно, т.к. ai = f(xi), ci = f(hi)
            //он станет в дальнейшем этим коэф-том
            float[,] di = new float[N, 5];

            float[] F = new float[n - 1];
            float[] H = new float[n - 1];
            for (int i = 0; i < n - 1; ++i)
            {
                // Row i, for inner knot i+1: h_i·c_i + 2(h_i + h_{i+1})·c_{i+1} + h_{i+1}·c_{i+2}
                // = 6·(slope difference).
                F[i] = 2.0f * (h[i] + h[i + 1]);
                H[i] = 6.0f * ((fi[i + 2] - fi[i + 1]) / h[i + 1] - (fi[i + 1] - fi[i]) / h[i]);
            }

            var di_ar = new float[n - 2];
            for (int i = 0; i < n - 2; ++i) di_ar[i] = h[i + 1];
            // B is a separate copy because TridiagonalSolve scales its super-diagonal argument in
            // place, which would otherwise also alter the sub-diagonal di_ar.
            float[] B = di_ar.ToArray();

            //решаем систему
            float[] solution =
                TridiagonalSolve(di_ar, F, B, H);

            //with c_i == 0
            float[] c = new float[N];
            // c[0] and c[n] stay 0, the natural boundary condition.
            for (int i = 1; i < n; i++) c[i] = solution[i - 1];

            //остальное, что не обработали для i-ого
            for (int i = 0; i < N; i++)
            {
                di[i, 0] = xi[i];
                di[i, 1] = fi[i];
            }

            for (int i = 0; i < n; ++i)
            {
                // Piece terms with c as second derivatives. Example: knots x = 0,1,2 with f =
                // 0,1,0 give F = 4 and H = −12, so c_1 = −3. Piece 0 then has linear term 1.5,
                // quadratic 0 and cubic −0.5, and at x = 1 it gives 1.5 − 0.5 = 1.
                di[i, 2] = (fi[i + 1] - fi[i]) / h[i] - (2.0f * h[i] * c[i] + h[i] * c[i + 1]) / 6.0f;
                di[i, 3] = c[i] / 2.0f;
                di[i, 4] = (c[i + 1] - c[i]) / (6.0f * h[i]);
            }

            return di;
        }

        public float[] TridiagonalSolve(float[] a, float[] b, float[] c, float[] d)
        {
            // Thomas algorithm: a is the sub-diagonal with a[i−1] in row i, b the diagonal and c
            // the super-diagonal. The forward sweep overwrites c and d; a single equation is
            // solved directly, and an empty d throws on d[0].
            int N = d.Length;
            if (N < 2)
            {
                return new float[] { d[0] / b[0] };
            }
            c[0] /= b[0];
            d[0] /= b[0];

            for (int i = 1; i < N - 1; ++i)
            {
                float m = 1.0f / (b[i] - c[i - 1] * a[i - 1]);
                if (i < N - 1) c[i] *= m;
                d[i] = (d[i] - d[i - 1] * a[i - 1]) * m;
            }
            // The last row is eliminated outside the loop because it has no super-diagonal term.
            d[N - 1] = (d[N - 1] - d[N - 2] * a[N - 2]) / (b[N - 1] - c[N - 2] * a[N - 2]);

            var result = new float[N];
            result[N - 1] = d[N - 1];

            // Back substitution runs from the last unknown upward.
            for (int i = N - 2; i >= 0; --i)
                result[i] = d[i] - c[i] * result[i + 1];

            return result;
        }
    }
}
