/*
 * Runs each segmentation network end to end on painted images and small models whose class maps
 * are weighted sums of input channels plus a bias. A test builds a model with OneClassModel or
 * StandInModel.Segmentation, loads it with Loaded, and paints rectangles whose colour drives one
 * class. It then runs the network with the ROIs it expects and compares labels, inclusive bounding
 * boxes and confidences. Painted extents use exclusive right and bottom edges, so a rectangle
 * painted to 60 gives a box ending at 59.
 */
using System;
using System.Linq;
using AI.Common;
using AI.InferNet.Examples;
using Xunit;
using static AI.InferNet.Tests.Helpers;

namespace AI.InferNet.Tests
{
    public class SegmentationTests
    {
        // Class 0 = 0, class 1 = the given input channel times scale.
        private static byte[] OneClassModel(string input, int channels, int size, string output, int channel, float scale)
        {
            float[,] weights = new float[2, channels];
            weights[1, channel] = scale;
            return StandInModel.Segmentation(input, channels, size, size, output, weights, new float[2]);
        }


        [Fact]
        public void BreastGlandKeepsThreeLargestRegionsOverOnePercentWithMappedConfidence()
        {
            // Channel 2 at scale 1: red 204 gives a map value of 204 / 255 = 0.8.
            var network = Loaded(new Belvaza.Organ.BreastGlandSeg(), OneClassModel("input.1", 3, 256, "740", 2, 1));
            RawImage image = Image(256, 256);
            Paint(image, 10, 10, 60, 60, 0, 0, 204);     // 2500 px
            Paint(image, 100, 10, 145, 55, 0, 0, 204);   // 2025 px
            Paint(image, 10, 100, 50, 140, 0, 0, 204);   // 1600 px
            Paint(image, 100, 100, 130, 130, 0, 0, 204); // 900 px: fourth
            Paint(image, 200, 200, 220, 220, 0, 0, 204); // 400 px: under 1 % of the mask

            IDetectedObject[] results = Run(network, image, new IContour[0]);

            // Five regions go in and only the three largest come back, largest first.
            Assert.Equal(new[] { 1, 1, 1 }, Labels(results));
            AssertBox(results[0].BoundingBox, 10, 10, 59, 59, 0);
            AssertBox(results[1].BoundingBox, 100, 10, 144, 54, 0);
            // The confidence below works out as 0.5 + 0.4 × (0.8 − 0.5) / 0.5 = 0.74.
            AssertBox(results[2].BoundingBox, 10, 100, 49, 139, 0);
            // Mean map value 0.8 mapped from [0.5, 1] to [0.5, 0.9].
            Assert.All(results, r => Assert.Equal(0.74f, r.Confidence, 3));
        }

        [Fact]
        public void CarotidArteryReadsGrayInputAsClass0OverFiveHundredPixels()
        {
            // One gray channel and one class weighted 1/255, so white maps to 1 and the only class
            // is reported as label 0.
            var network = Loaded(new Belvaza.Organ.CarotidArterySeg(), StandInModel.Segmentation(
                "Input3", 1, 256, 256, "StableSigmoid2537_Output_0", new float[,] { { 1 / 255f } }, new float[1]));
            RawImage image = Image(256, 256);
            Paint(image, 10, 10, 70, 70, 0, 0, 255);     // red: gray 76, under the threshold
            // White gives 255 / 255 = 1, and at 30 × 30 = 900 px this square passes the 500 px
            // minimum.
            Paint(image, 100, 100, 130, 130, 255, 255, 255);
            Paint(image, 200, 200, 220, 220, 255, 255, 255); // 400 px: under 500

            IDetectedObject[] results = Run(network, image, new IContour[0]);

            Assert.Single(results);
            Assert.Equal(0, results[0].Label);
            AssertBox(results[0].BoundingBox, 100, 100, 129, 129, 0);
        }

        [Fact]
        public void LiverOrgansGiveOneRegionForEachClass()
        {
            // Gray input: class 1 = gray over 205, class 2 = gray over 105, classes 3 and 4 never.
            var network = Loaded(new Belvaza.Organ.LiverGallbladderKidneySpleenSeg(), StandInModel.Segmentation(
                "input.1", 1, 256, 256, "583", new float[,] { { 0 }, { 0.1f }, { 0.1f }, { 0 }, { 0 } },
                new float[] { 0, -20, -10, -1, -1 }));
            // Under these biases the 250 square meets class 1's threshold and the 150 square only
            // class 2's; classes 3 and 4 have a constant output of −1.
            RawImage image = Image(256, 256);
            Paint(image, 10, 10, 70, 70, 250, 250, 250);
            Paint(image, 100, 100, 180, 180, 150, 150, 150);

            IDetectedObject[] results = Run(network, image, new IContour[0]);

            // One region per class present, in class order.
            Assert.Equal(new[] { 1, 2 }, Labels(results));
            AssertBox(results[0].BoundingBox, 10, 10, 69, 69, 0);
            AssertBox(results[1].BoundingBox, 100, 100, 179, 179, 0);
        }

        [Fact]
        public void ThyroidCarotidWrapRemovesContainedContourAndCutsOverlap()
        {
            // Class 1 = blue, 2 = green, 3 = red.
            var network = Loaded(new Belvaza.Organ.ThyroidCarotidArterySeg(), StandInModel.Segmentation(
                "input.1", 3, 256, 256, "755",
                new float[,] { { 0, 0, 0 }, { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 }, { 0, 0, 0 }, { 0, 0, 0 } }, new float[6]));
            RawImage image = Image(256, 256);
            // The overlap at x 100–119 is later painted blue and green, so classes 1 and 2 both
            // fire there; the class 3 square is blue plus red, so class 1 stays whole under it.
            Paint(image, 20, 20, 120, 120, 255, 0, 0);      // class 1
            Paint(image, 100, 30, 180, 110, 0, 255, 0);     // class 2, smaller, overlapping class 1
            Paint(image, 100, 30, 120, 110, 255, 255, 0);
            Paint(image, 40, 40, 70, 70, 255, 0, 255);      // class 3, inside class 1

            IDetectedObject[] results = Run(network, image, new IContour[0]);

            // Class 3 is gone because its region lies inside class 1's.
            Assert.Equal(new[] { 1, 2 }, Labels(results));
            // Class 2's box starts right of class 1's last column 119; tolerance 1 allows 120 to
            // 122.
            AssertBox(results[0].BoundingBox, 20, 20, 119, 119, 0);
            // The overlap (x < 120) is cut away from class 2.
            AssertBox(results[1].BoundingBox, 121, 30, 179, 109, 1);
        }

        [Fact]
        public void BreastCalcificationMaskedByRoi0KeepsRegionsOfFifteenPixels()
        {
            // Class 1 follows channel 2 at scale 1/255.
            var network = Loaded(new Belvaza.Breast.CalcificationSeg(), OneClassModel("input.1", 3, 256, "644", 2, 1 / 255f));
            RawImage image = Image(256, 256);
            Paint(image, 30, 30, 40, 40, 0, 0, 255);     // inside the triangle
            Paint(image, 100, 20, 103, 23, 0, 0, 255);   // 9 px: too small
            // Here x + y is at least 400, outside the triangle x + y <= 255, though inside its
            // bounding box.
            Paint(image, 200, 200, 210, 210, 0, 0, 255); // in ROI[0]'s box, outside the triangle

            IDetectedObject[] results = Run(network, image, Polygon(0, 0, 255, 0, 0, 255));

            // Only the 100 px inside square survives: the 9 px one falls under the minimum, and
            // the third is masked out by ROI[0].
            Assert.Single(results);
            AssertBox(results[0].BoundingBox, 30, 30, 39, 39);
        }

        [Fact]
        public void BreastLesionContourCompletesRoi0WithLesionAndNeedsTwoRois()
        {
            var network = Loaded(new Belvaza.Breast.LesionContourSeg(), OneClassModel("input.1", 3, 256, "591", 2, 1));
            RawImage image = Paint(Image(200, 200), 90, 60, 112, 90, 0, 0, 255);
            // The lesion spans x 90–111 and so crosses this box's right edge at 100.
            IContour organ = Box(50, 50, 100, 100);

            // ROI[0] is the organ, ROI[1] the whole image.
            IDetectedObject[] results = Run(network, image, organ, Box(0, 0, 199, 199));

            Assert.Single(results);
            // The contour object passed in is changed in place, which is why organ's own bounding
            // box is checked.
            AssertBox(results[0].BoundingBox, 90, 60, 111, 89);
            // ROI[0]'s outline now also takes in the part of the lesion outside it.
            AssertBox(organ.BoundingBox, 50, 50, 111, 100);

            // With a single ROI the network throws a plain Exception, and Assert.Throws needs that
            // exact type.
            Exception error = Assert.Throws<Exception>(() => Run(network, image, Box(50, 50, 100, 100)));
            Assert.Contains("no less than 2", error.Message);
        }

        [Fact]
        public void PlaqueMostlyOutsideRoi0IsDropped()
        {
            // RGB input: channel 0 is red.
            var network = Loaded(new Belvaza.CarotidArtery.PlaqueSeg(), OneClassModel("i", 3, 256, "o", 0, 1 / 255f));
            IContour vessel = Box(60, 60, 140, 140);

            // The 80–110 square lies wholly inside the 60–140 vessel.
            IDetectedObject[] inside = Run(network, Paint(Image(200, 200), 80, 80, 110, 110, 0, 0, 230), vessel);
            Assert.Single(inside);
            AssertBox(inside[0].BoundingBox, 80, 80, 109, 109);
            // 230 / 255 ≈ 0.902 maps to 0.5 + 0.4 × 0.804 ≈ 0.82.
            Assert.Equal(0.5f + 0.4f * (230 / 255f - 0.5f) / 0.5f, inside[0].Confidence, 2);

            // This rectangle is 45 × 30 = 1350 px, but only x 120–139, 20 × 30 = 600 px, lies
            // inside the vessel, under half, so it is dropped.
            Assert.Empty(Run(network, Paint(Image(200, 200), 120, 100, 165, 130, 0, 0, 230), vessel));
        }

        [Fact]
        public void ThyroidCalcificationMasksGrayChannelByRoi0()
        {
            // Channel 3 (gray of ROI[0], masked by it) / 255.
            var network = Loaded(new Belvaza.Thyroid.CalcificationSeg(), OneClassModel("input.1", 4, 320, "644", 3, 1 / 255f));
            RawImage image = Image(320, 320);
            Paint(image, 30, 30, 40, 40, 255, 255, 255);
            // Here x + y is at least 500, beyond the triangle x + y <= 319, so the masked gray
            // channel is zero.
            Paint(image, 250, 250, 260, 260, 255, 255, 255);

            IDetectedObject[] results = Run(network, image, Polygon(0, 0, 319, 0, 0, 319));

            Assert.Single(results);
            AssertBox(results[0].BoundingBox, 30, 30, 39, 39);
        }

        [Fact]
        public void ThyroidLesionContourCropsRoi0AndMapsContourBack()
        {
            var network = Loaded(new Belvaza.Thyroid.LesionContourSeg(), OneClassModel("input.1", 3, 256, "634", 2, 1));
            RawImage image = Image(300, 300);
            Paint(image, 130, 130, 170, 170, 0, 0, 255);
            Paint(image, 10, 10, 50, 50, 0, 0, 255); // outside ROI[0] + 15 px

            // Only ROI[0] is given; with the 15 px margin the crop covers 85–215.
            IDetectedObject[] results = Run(network, image, Box(100, 100, 200, 200));

            Assert.Single(results);
            AssertBox(results[0].BoundingBox, 130, 130, 169, 169);
            // Contour points come back in image coordinates, within 2 px of the painted 130–169
            // span.
            Assert.All(results[0].Contour.OuterContours[0].Points, p => Assert.InRange(p.X, 128, 171));
        }

        [Fact]
        public void LiverLesionContourReadsHwcOutput()
        {
            // Gray input at 128 × 128 with output laid out height, width, class; class 1 follows
            // gray / 255.
            var network = Loaded(new Belvaza.Liver.LesionContourSeg(), StandInModel.Segmentation(
                "input.1", 1, 128, 128, "660", new float[,] { { 0 }, { 1 / 255f } }, new float[2], hwcOutput: true));

            // A white 40 × 20 rectangle inside the 60–140 ROI.
            IDetectedObject[] results = Run(network, Paint(Image(200, 200), 80, 90, 120, 110, 255, 255, 255), Box(60, 60, 140, 140));

            Assert.Single(results);
            Assert.Equal(1, results[0].Label);
            AssertBox(results[0].BoundingBox, 80, 90, 119, 109);
        }

        [Fact]
        public void NegativeMaximumAreaMeansNoLimit()
        {
            // CarotidArterySeg asks for at least 500 px and at most -1 (no limit): the whole mask is one region.
            var network = Loaded(new Belvaza.Organ.CarotidArterySeg(), StandInModel.Segmentation(
                "Input3", 1, 256, 256, "StableSigmoid2537_Output_0", new float[,] { { 1 / 255f } }, new float[1]));

            // An all-white image fills the whole 65,536-pixel mask, far above 500, and with no
            // upper limit it comes back as one region spanning 0–255.
            IDetectedObject[] results = Run(network, Image(256, 256, 255, 255, 255), new IContour[0]);

            Assert.Single(results);
            AssertBox(results[0].BoundingBox, 0, 0, 255, 255, 0);
        }
    }
}
