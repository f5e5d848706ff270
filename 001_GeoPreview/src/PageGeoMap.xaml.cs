/*
 * Lets the user browse a loaded geo map by region, pick a placed object in the main viewport, pick
 * one of its parts in a preview viewport, and edit that part's material id and collision flags.
 * The slider sets the region size. CalcularGrid turns that size and the chosen region number into
 * cell bounds, GenerateMinMap draws the clickable region grid, and group is rebuilt from the
 * terrain model followed by the object models from addGeometryModels. SelectedMeshFile and
 * SelectedObjectMesh, shared by the handlers, decide what the edit controls change. Each edit is
 * written both to the part object and through MeshService, and then the map and preview colours
 * are refreshed.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using MeshCommon;
using MeshCommon.Models;
using MaterialHelper = HelixToolkit.Wpf.MaterialHelper;

namespace GeoPreview
{
    /// <summary>
    /// Interaction logic for PageGeoMap.xaml
    /// </summary>
    public partial class PageGeoMap : Page
    {
        /// <summary>
        /// Maps each placed model on the map to the 1-based id of its entry in the geo map's mesh
        /// list. It is rebuilt by addGeometryModels whenever the shown region changes.
        /// </summary>
        Dictionary<Model3D, int> Models = new Dictionary<Model3D, int>();

        /// <summary>
        /// Filled by MeshService.getModel3DGroup; it maps each part model in the preview to its
        /// part id, which is matched against geometry object ids.
        /// </summary>
        Dictionary<Model3D, int> SelectModels;
        /// <summary>
        /// The map model that was last clicked in the main viewport.
        /// </summary>
        Model3D SelectedModel;
        /// <summary>
        /// The part model highlighted in the preview; its collision colour is restored when another
        /// part is picked.
        /// </summary>
        Model3D SelectedModelObject;

        /// <summary>
        /// The map entry of the clicked placement; its fileName is passed to every MeshService
        /// call.
        /// </summary>
        Mesh SelectedMeshFile;
        /// <summary>
        /// The part whose material id and collision flags the edit controls show and change.
        /// </summary>
        Geo3DGeometryObject SelectedObjectMesh;

        /// <summary>
        /// The 1-based number of the chosen square on the region grid; region r sits at grid row
        /// (r-1)/delta and column (r-1)%delta.
        /// </summary>
        int region = 1;
        private Label selectedRegionLb;

        /// <summary>
        /// Regions per side, computed as terrainSize / tableSize with integer division and stored
        /// as a float; for example, 1024 / 128 gives 8.
        /// </summary>
        private float delta;

        private int tableSize;
        /// <summary>
        /// The size actually used to build the scene: tableSize, or terrainSize when the whole map
        /// is shown.
        /// </summary>
        private int _tableSizeOut;

        /// <summary>
        /// Cell bounds of the shown window; the max values are exclusive for the terrain.
        /// </summary>
        private int minX = 0;
        private int maxX = 0;
        private int minY = 0;
        private int maxY = 0;

        /// <summary>
        /// Read while the page is constructed, so a geo map must already be loaded when the page is
        /// created.
        /// </summary>
        private int terrainSize = GeoMeshService.Instance.TerrainMapSize();

        /// <summary>
        /// The one group shown in MyMap; it is cleared and refilled, terrain first, whenever the
        /// window changes.
        /// </summary>
        Model3DGroup group = new Model3DGroup();


        public PageGeoMap()
        {
            InitializeComponent();
            // tableSize stays 0 until slTableSize_ValueChanged runs, and CalcularGrid does nothing
            // while it is 0.
            slTableSize.Value = 128;
            CalcularGrid();
            GenerateMinMap();
        }

        /// <summary>
        /// Hit-tests the main viewport. A hit on a placed part selects its placement, loads that
        /// object into the preview and fills the edit controls. Hits on the terrain are ignored
        /// because the terrain model is not a key of Models.
        /// </summary>
        private void hVp3DMouseDown(object sender, MouseButtonEventArgs e)
        {
            var pos = e.GetPosition(hVp3D);
            var result = VisualTreeHelper.HitTest(hVp3D, pos);


            var r = result as RayMeshGeometry3DHitTestResult;

            if(r != null)
            {
                if (Models.ContainsKey(r.ModelHit))
                {

                    var GeoMap = GeoMeshService.Instance.GeoMap();

                    var meshid = Models[r.ModelHit];

                    // Ids are 1-based, so any id up to Count can index meshes[meshid - 1].
                    if (GeoMap.meshes.Count >= meshid)
                    {
                        SelectedModel = r.ModelHit;
                        SelectedMeshFile = GeoMap.meshes[meshid - 1];

                        lbDPreviewDetail.Text = SelectedMeshFile.fileName;

                        // Besides the preview group, getModel3DGroup returns the part-id map and
                        // the part to select first.
                        MyObj.Content = MeshService.Instance.getModel3DGroup(SelectedMeshFile.fileName, out SelectModels, out SelectedObjectMesh);

                        tbMyObjectId.Text = SelectedObjectMesh.id.ToString();

                        UpdateCollisions();

                        tbMaterialId.Text = SelectedObjectMesh.materialId.ToString();

                        // With several parts, preview child id - 1 is taken as that part, which
                        // needs the children in part-id order starting at 1. A single part is not
                        // highlighted and keeps its collision colour.
                        if (SelectModels.Count > 1)
                        {
                            SelectedModelObject = ((Model3DGroup)MyObj.Content).Children[SelectedObjectMesh.id - 1];
                            ((GeometryModel3D)SelectedModelObject).Material = MaterialHelper.CreateMaterial(Colors.Chocolate);
                        }
                        else
                        {
                            SelectedModelObject = ((Model3DGroup) MyObj.Content).Children[0];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picking a part is only possible for objects with several parts. The previous part gets
        /// its collision colour back before the new part is found and highlighted.
        /// </summary>
        private void hVp3DPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (SelectModels != null && SelectModels.Count > 1)
            {
                var pos = e.GetPosition(hVp3DPreview);
                var result = VisualTreeHelper.HitTest(hVp3DPreview, pos);

                var r = result as RayMeshGeometry3DHitTestResult;

                if (r != null)
                {
                    if (SelectModels.ContainsKey(r.ModelHit) && SelectedMeshFile != null)
                    {
                        ((GeometryModel3D)SelectedModelObject).Material = MaterialHelper.CreateMaterial(MeshService.Instance.getColor(SelectedObjectMesh.collisionIntention));

                        SelectedModelObject = r.ModelHit;

                        var meshid = SelectModels[SelectedModelObject];

                        var geometryObjects = MeshService.Instance.MeshGeometries(SelectedMeshFile.fileName);

                        // If no geometry object has the hit part's id, the new model still becomes
                        // SelectedModelObject but gets no highlight, and the edit controls keep
                        // showing the previous part.
                        foreach (var geometryObject in geometryObjects)
                        {
                            if (geometryObject.id == meshid)
                            {
                                SelectedObjectMesh = geometryObject;

                                tbMyObjectId.Text = meshid.ToString();
                                UpdateCollisions();
                                tbMaterialId.Text = geometryObject.materialId.ToString();

                                ((GeometryModel3D) SelectedModelObject).Material = MaterialHelper.CreateMaterial(Colors.Chocolate);

                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// byte.TryParse rejects text that is not a number or lies outside 0 to 255; in that case
        /// nothing is stored and the text box keeps the rejected text.
        /// </summary>
        private void tbMaterialId_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            byte materialId;
            if (SelectedObjectMesh == null || SelectedMeshFile == null || !byte.TryParse(tbMaterialId.Text, out materialId))
                return;

            SelectedObjectMesh.materialId = materialId;
            MeshService.Instance.setMaterialId(SelectedMeshFile.fileName, SelectedObjectMesh.id, SelectedObjectMesh.materialId);
        }

        /// <summary>
        /// One Click handler serves all eight collision check boxes, told apart by control name.
        /// Checking a box sets its bit with OR. Unchecking flips the bit with XOR, which clears it
        /// only because UpdateCollisions keeps each box matching its bit. Checking cbNone replaces
        /// the whole value, while unchecking it changes nothing. The boxes are then redrawn from
        /// the stored value, so cbNone stays ticked only while the value equals NONE.
        /// </summary>
        private void cbNone_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (SelectedObjectMesh == null || SelectedMeshFile == null)
                return;

            var cb = (CheckBox) sender;

            switch (cb.Name)
            {
                case "cbNone":
                    if (cb.IsChecked == true)
                        SelectedObjectMesh.collisionIntention = (byte)CollisionIntention.NONE;
                    break;
                case "cbPhy":
                    if (cb.IsChecked == true)
                        SelectedObjectMesh.collisionIntention |= (byte)CollisionIntention.PHYSICAL;
                    else
                        SelectedObjectMesh.collisionIntention ^= (byte)CollisionIntention.PHYSICAL;
                    break;
                case "cbMat":
                    if (cb.IsChecked == true)
                        SelectedObjectMesh.collisionIntention |= (byte)CollisionIntention.MATERIAL;
                    else
                        SelectedObjectMesh.collisionIntention ^= (byte)CollisionIntention.MATERIAL;
                    break;
                case "cbSkill":
                    if (cb.IsChecked == true)
                        SelectedObjectMesh.collisionIntention |= (byte)CollisionIntention.SKILL;
                    else
                        SelectedObjectMesh.collisionIntention ^= (byte)CollisionIntention.SKILL;
                    break;
                case "cbWalk":
                    if (cb.IsChecked == true)
                        SelectedObjectMesh.collisionIntention |= (byte)CollisionIntention.WALK;
                    else
                        SelectedObjectMesh.collisionIntention ^= (byte)CollisionIntention.WALK;
                    break;
                case "cbDoor":
                    if (cb.IsChecked == true)
                        SelectedObjectMesh.collisionIntention |= (byte)CollisionIntention.DOOR;
                    else
                        SelectedObjectMesh.collisionIntention ^= (byte)CollisionIntention.DOOR;
                    break;
                case "cbEvent":
                    if (cb.IsChecked == true)
                        SelectedObjectMesh.collisionIntention |= (byte)CollisionIntention.EVENT;
                    else
                        SelectedObjectMesh.collisionIntention ^= (byte)CollisionIntention.EVENT;
                    break;
                case "cbMove":
                    if (cb.IsChecked == true)
                        SelectedObjectMesh.collisionIntention |= (byte)CollisionIntention.MOVEABLE;
                    else
                        SelectedObjectMesh.collisionIntention ^= (byte)CollisionIntention.MOVEABLE;
                    break;
            }

            MeshService.Instance.setCollisionIntention(SelectedMeshFile.fileName, SelectedObjectMesh.id,
                SelectedObjectMesh.collisionIntention);

            UpdateCollisions();

            // A single-part object has no highlight to preserve, so its preview model takes the
            // new collision colour directly.
            if(SelectModels.Count == 1)
            ((GeometryModel3D)SelectedModelObject).Material = MaterialHelper.CreateMaterial(MeshService.Instance.getColor(SelectedObjectMesh.collisionIntention));
            
            // j counts the part models of the current object run within the map's child list. This
            // relies on GeometryModels adding each object's parts consecutively in part order.
            // Only the part whose index is SelectedObjectMesh.id - 1 is recoloured in each run.
            // continuar stops further matches in that run. Both start again at each placement.
            var j = 0;
            var continuar = false;
            var placement = 0;
            var GeoMap = GeoMeshService.Instance.GeoMap();
            // Children starts with the terrain, which is not in Models and is skipped, followed by
            // the parts in the order GeometryModels returned them. Every placement of the selected
            // file is recoloured, because the counters restart at each new placement id.
            foreach (GeometryModel3D model in ((Model3DGroup)MyMap.Content).Children)
            {
                if (Models.ContainsKey(model))
                {
                    int meshId = Models[model];
                    var gMesh = GeoMap.meshes[meshId - 1];
                    if (meshId != placement)
                    {
                        placement = meshId;
                        continuar = false;
                        j = 0;
                    }

                    if (gMesh.fileName == SelectedMeshFile.fileName)
                    {
                        // With a single part, every model of a matching placement is that part.
                        if (SelectModels.Count == 1)
                        {
                            model.Material = MaterialHelper.CreateMaterial(MeshService.Instance.getColor(SelectedObjectMesh.collisionIntention));
                        }
                        else
                        {
                            if (SelectedObjectMesh.id - 1 == j && !continuar)
                            {
                                model.Material = MaterialHelper.CreateMaterial(MeshService.Instance.getColor(SelectedObjectMesh.collisionIntention));
                                continuar = true;
                            }
                            else
                                j++;
                        }
                    }
                    else
                    {
                        continuar = false;
                        j = 0;
                    }
                }
            }
        }

        private void setNullCollisions()
        {
            cbNone.IsChecked = false;
            cbPhy.IsChecked = false;
            cbMat.IsChecked = false;
            cbSkill.IsChecked = false;
            cbWalk.IsChecked = false;
            cbDoor.IsChecked = false;
            cbEvent.IsChecked = false;
            cbMove.IsChecked = false;
        }

        private void UpdateCollisions()
        {
            if (SelectedObjectMesh == null)
                return;

            setNullCollisions();

            if (SelectedObjectMesh.collisionIntention == (byte)CollisionIntention.NONE)
            {
                cbNone.IsChecked = true;
            }
            else
            {
                // The shift binds tighter than &, so each pass keeps only bit i. A flag is shown
                // only if it equals one of the first seven single bits; any other bits are
                // ignored.
                for (var i = 0; i < 7; i++)
                    switch (1 << i & SelectedObjectMesh.collisionIntention)
                    {
                        case (int)CollisionIntention.PHYSICAL:
                            cbPhy.IsChecked = true;
                            break;
                        case (int)CollisionIntention.MATERIAL:
                            cbMat.IsChecked = true;
                            break;
                        case (int)CollisionIntention.SKILL:
                            cbSkill.IsChecked = true;
                            break;
                        case (int)CollisionIntention.WALK:
                            cbWalk.IsChecked = true;
                            break;
                        case (int)CollisionIntention.DOOR:
                            cbDoor.IsChecked = true;
                            break;
                        case (int)CollisionIntention.EVENT:
                            cbEvent.IsChecked = true;
                            break;
                        case (int)CollisionIntention.MOVEABLE:
                            cbMove.IsChecked = true;
                            break;
                    }
            }
        }

        /// <summary>
        /// A new size changes how many regions there are, so the selection goes back to region 1
        /// and the region grid is rebuilt before the scene.
        /// </summary>
        private void slTableSize_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            tableSize = (int)slTableSize.Value;
            region = 1;

            CalcularGrid();
            GenerateMinMap();

            // Clearing first stops the old window's models from staying in the group.
            group.Children.Clear();

            group.Children.Add(GeoMeshService.Instance.TerrainGeometryModel(minX, maxX, minY, maxY, _tableSizeOut));
            addGeometryModels();
        }

        /// <summary>
        /// Turns tableSize and region into cell bounds. When the region number is past the grid, or
        /// there is only one region per side, the whole terrain is shown, but only if tableSize is
        /// at least half the terrain; otherwise the previous bounds are kept. For example,
        /// terrainSize 1024 with tableSize 600 gives delta 1 and the full 1024-cell map.
        /// </summary>
        private void CalcularGrid()
        {
            if (tableSize == 0)
                return;
                
            delta = terrainSize / tableSize;


            // For example, a 1024-cell terrain allows sizes up to 512.
            slTableSize.Maximum = terrainSize - 512;

            if ( region > delta*delta || delta == 1)
            {
                if (tableSize*2 < terrainSize)
                    return;

                minX = 0;
                maxX = terrainSize;
                minY = 0;
                maxY = terrainSize;
                _tableSizeOut = terrainSize;
            }
            else
            {
                // Grid rows step along X and columns step along Y. With delta 8, tableSize 128 and
                // region 10, 9 / 8 floors to 1, giving minX 128, and 9 % 8 is 1, giving minY 128.
                // Cells beyond delta * tableSize on either axis belong to no region.
                minX = (int)((region - 1) / delta) * tableSize;
                maxX = minX + tableSize;
                minY = (int)((region - 1) % delta) * tableSize;
                maxY = minY + tableSize;
                _tableSizeOut = tableSize;
            }
        }

        /// <summary>
        /// Rebuilds the delta-by-delta grid of labels, numbered row by row from 1, and gives the
        /// label for region a thick red border. It reads delta, so CalcularGrid must run first.
        /// </summary>
        private void GenerateMinMap()
        {
            grMinMap.Children.Clear();
            grMinMap.RowDefinitions.Clear();
            grMinMap.ColumnDefinitions.Clear();

            for (var i = 0; i < delta; ++i)
            {
                grMinMap.ColumnDefinitions.Add(new ColumnDefinition());
                grMinMap.RowDefinitions.Add(new RowDefinition());
            }

            var reg = 1;

            for (var j = 0; j < delta; ++j)
            {
                for (var i = 0; i < delta; ++i)
                {
                    Label lb = new Label();
                    
                    lb.Background = Brushes.Aqua;
                    lb.Content = reg++;
                    lb.BorderBrush = Brushes.Black;
                    lb.BorderThickness = new System.Windows.Thickness(0.5);
                    lb.MouseEnter += MapRegionMouseEnter;
                    lb.MouseLeave += MapRegionMouseLeave;
                    lb.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                    lb.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                    lb.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
                    lb.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                    lb.MouseLeftButtonUp += RegionMapMouseLeftButtonUp;
                    lb.SetValue(Grid.RowProperty, j);
                    lb.SetValue(Grid.ColumnProperty, i);
                    grMinMap.Children.Add(lb);


                    // The label's number is compared with region as text.
                    if (lb.Content.ToString() == region.ToString())
                    {
                        
                        selectedRegionLb = lb;
                        selectedRegionLb.BorderThickness = new System.Windows.Thickness(3);
                        selectedRegionLb.BorderBrush = Brushes.Red;
                    }
                }
            }
        }

        /// <summary>
        /// Clicking the label that is already selected does nothing. Otherwise the highlight moves,
        /// the bounds are recomputed and the scene is rebuilt. The grid itself is not rebuilt
        /// because delta has not changed.
        /// </summary>
        private void RegionMapMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (selectedRegionLb != null)
            {
                if (selectedRegionLb == sender)
                {
                    return;
                }

                selectedRegionLb.BorderThickness = new System.Windows.Thickness(0.5);
                selectedRegionLb.BorderBrush = Brushes.Black;
            }

            selectedRegionLb = (Label)sender;
            region = int.Parse(selectedRegionLb.Content.ToString());
            selectedRegionLb.BorderThickness = new System.Windows.Thickness(3);
            selectedRegionLb.BorderBrush = Brushes.Red;

            CalcularGrid();

            group.Children.Clear();

            group.Children.Add(GeoMeshService.Instance.TerrainGeometryModel(minX, maxX, minY, maxY, _tableSizeOut));
            addGeometryModels();
        }

        private void MapRegionMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Content holds a boxed int, so != compares references and is false only for the
            // selected label itself, whose border is left unchanged.
            if (selectedRegionLb != null && selectedRegionLb.Content != ((Label) sender).Content)
                ((Label)sender).BorderThickness = new System.Windows.Thickness(1.5);
        }

        private void MapRegionMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (selectedRegionLb != null && selectedRegionLb.Content != ((Label)sender).Content)
                ((Label)sender).BorderThickness = new System.Windows.Thickness(0.5);
        }

        /// <summary>
        /// Replaces Models with the new placement map through the out parameter and appends the
        /// object models after whatever group already holds; the callers clear the group and add
        /// the terrain first.
        /// </summary>
        void addGeometryModels()
        {
           foreach (GeometryModel3D geometry in GeoMeshService.Instance.GeometryModels(out Models, minX, maxX, minY, maxY, _tableSizeOut))
               group.Children.Add(geometry);
           MyMap.Content = group;
        }
    }
}
