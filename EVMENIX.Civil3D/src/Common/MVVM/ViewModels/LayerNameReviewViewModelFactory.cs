/*
 * Static helpers that build the 2D and 3D layer name review view models from the same five inputs:
 * layers, surfaces, corridor feature line layers, existing block reference layers and sites. Each
 * of the six methods calls the matching view model constructor directly and passes the lists on as
 * given, so the factory itself adds no checks for null or empty lists. The 2D and 3D sets mirror
 * each other: each has a plain form, one that adds a GradingFeatureLinesWorkBase and one that adds
 * a BaseGradingCheckCommand as the first argument.
 */
using System.Collections.Generic;
using EVMENIX.Civil3D.Common.Commands.Base;
using EVMENIX.Civil3D.Common.Core;
using EVMENIX.Civil3D.Common.MVVM.Models;

namespace EVMENIX.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Factory for creating Layer Name Review ViewModels.
    /// </summary>
    public static class LayerNameReviewViewModelFactory
    {
        /// <summary>
        /// Plain 2D form, with no work base or check command; the view model receives only the five
        /// lists.
        /// </summary>
        public static LayerNameReview2DViewModel Create2D(
            List<LayerModel> layers,
            List<LayerModel> surfaces,
            List<LayerModel> corridorFeatureLineLayers,
            List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites)
        {
            return new LayerNameReview2DViewModel(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites);
        }

        /// <summary>
        /// 2D form that also hands the view model a GradingFeatureLinesWorkBase, placed ahead of
        /// the lists in the constructor call.
        /// </summary>
        public static LayerNameReview2DViewModel Create2D(
            GradingFeatureLinesWorkBase workBase,
            List<LayerModel> layers,
            List<LayerModel> surfaces,
            List<LayerModel> corridorFeatureLineLayers,
            List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites)
        {
            return new LayerNameReview2DViewModel(workBase, layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites);
        }

        /// <summary>
        /// 2D form that also hands the view model a BaseGradingCheckCommand, placed ahead of the
        /// lists in the constructor call.
        /// </summary>
        public static LayerNameReview2DViewModel Create2D(
            BaseGradingCheckCommand checkCommand,
            List<LayerModel> layers,
            List<LayerModel> surfaces,
            List<LayerModel> corridorFeatureLineLayers,
            List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites)
        {
            return new LayerNameReview2DViewModel(checkCommand, layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites);
        }

        /// <summary>
        /// Plain 3D form, the counterpart of the first Create2D, with only the five lists.
        /// </summary>
        public static LayerNameReview3DViewModel Create3D(
            List<LayerModel> layers,
            List<LayerModel> surfaces,
            List<LayerModel> corridorFeatureLineLayers,
            List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites)
        {
            return new LayerNameReview3DViewModel(layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites);
        }

        /// <summary>
        /// 3D form taking a GradingFeatureLinesWorkBase ahead of the lists, mirroring the matching
        /// Create2D.
        /// </summary>
        public static LayerNameReview3DViewModel Create3D(
            GradingFeatureLinesWorkBase workBase,
            List<LayerModel> layers,
            List<LayerModel> surfaces,
            List<LayerModel> corridorFeatureLineLayers,
            List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites)
        {
            return new LayerNameReview3DViewModel(workBase, layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites);
        }

        /// <summary>
        /// 3D form taking a BaseGradingCheckCommand ahead of the lists, mirroring the matching
        /// Create2D.
        /// </summary>
        public static LayerNameReview3DViewModel Create3D(
            BaseGradingCheckCommand checkCommand,
            List<LayerModel> layers,
            List<LayerModel> surfaces,
            List<LayerModel> corridorFeatureLineLayers,
            List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites)
        {
            return new LayerNameReview3DViewModel(checkCommand, layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites);
        }
    }
}
