/*
 * Holds an immutable image-editing document: the source size, a pipeline of operations, a tree of
 * layers where groups nest further layers, and a flat list of annotations. Each edit returns a new
 * instance built with `with`; many return this same instance when nothing would change, so callers
 * can compare references to detect a no-op. Layer edits go through EditLayers and EditIn, which
 * find a layer by id anywhere in the tree, let a delegate change the list holding it, and rebuild
 * only the groups on the path up to the root. Pipeline changes can remap overlays by the
 * difference between the old and new transforms. GetRenderOrder fixes annotation drawing order,
 * and HitTest walks that order from the top down.
 */
namespace Bit.Braretor;

public sealed record BraretorImageDocument
{
    private readonly System.Drawing.Size _sourceSize;
    private readonly BraretorImagePipeline _pipeline;
    private readonly System.Collections.Immutable.ImmutableList<BraretorLayer> _layerList;
    private readonly System.Collections.Immutable.ImmutableList<BraretorAnnotation> _annotationList;
    
    /// <summary>
    /// The source size goes straight into its field; the other three values go through the init
    /// setters, which `with` expressions also use.
    /// </summary>
    private BraretorImageDocument(System.Drawing.Size sourceSize, BraretorImagePipeline pipeline, System.Collections.Immutable.ImmutableList<BraretorLayer> layers, System.Collections.Immutable.ImmutableList<BraretorAnnotation> annotations)
    {
        _sourceSize = sourceSize;
        Pipeline = pipeline;
        LayerList = layers;
        AnnotationList = annotations;
    }

    /// <summary>
    /// A zero or negative width or height throws, so every document starts with a positive source
    /// size and an empty pipeline, layer list and annotation list.
    /// </summary>
    public static BraretorImageDocument Create(System.Drawing.Size sourceSize)
    {
        if (sourceSize.Width <= 0 || sourceSize.Height <= 0)
            throw new ArgumentOutOfRangeException("sourceSize");
        return new BraretorImageDocument(sourceSize, BraretorImagePipeline.Empty, System.Collections.Immutable.ImmutableList<BraretorLayer>.Empty, System.Collections.Immutable.ImmutableList<BraretorAnnotation>.Empty);
    }

    /// <summary>
    /// Only the buffer's size is kept; none of its pixel data is stored in the document.
    /// </summary>
    public static BraretorImageDocument Create(BraretorImageBuffer source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return Create(source.Size);
    }

    public System.Drawing.Size SourceSize
    {
        get
        {
            return _sourceSize;
        }
    }

    public BraretorImagePipeline Pipeline
    {
        get
        {
            return _pipeline;
        }
        private init
        {
            _pipeline = value;
        }
    }

    private System.Collections.Immutable.ImmutableList<BraretorLayer> LayerList
    {
        get
        {
            return _layerList;
        }
        init
        {
            _layerList = value;
        }
    }
    
    public System.Collections.Generic.IReadOnlyList<BraretorLayer> Layers
    {
        get
        {
            return LayerList;
        }
    }

    private System.Collections.Immutable.ImmutableList<BraretorAnnotation> AnnotationList
    {
        get
        {
            return _annotationList;
        }
        init
        {
            _annotationList = value;
        }
    }

    public System.Collections.Generic.IReadOnlyList<BraretorAnnotation> Annotations
    {
        get
        {
            return AnnotationList;
        }
    }

    /// <summary>
    /// Output size is derived each time from the current pipeline applied to the source size.
    /// </summary>
    public System.Drawing.Size OutputSize
    {
        get
        {
            return Pipeline.GetOutputSize(SourceSize);
        }
    }

    public bool TryGetOutputSize(out System.Drawing.Size outputSize)
    {
        return Pipeline.TryGetOutputSize(SourceSize, out outputSize);
    }

    /// <summary>
    /// Source size plays no part: a document counts as empty once it has no operations, layers or
    /// annotations.
    /// </summary>
    public bool IsEmpty
    {
        get
        {
            return Pipeline.IsEmpty && LayerList.IsEmpty && AnnotationList.IsEmpty;
        }
    }

    /// <summary>
    /// Only the pipeline changes here; layers and annotations keep their coordinates, unlike the
    /// overload that takes replaceGeometry.
    /// </summary>
    public BraretorImageDocument AddOperation(IBraretorImageOperation operation)
    {
        return this with
        {
            Pipeline = Pipeline.Add(operation)
        };
    }

    public BraretorImageDocument WithPipeline(BraretorImagePipeline pipeline)
    {
        // A null pipeline is treated as the empty one.
        if (pipeline == null)
            pipeline = BraretorImagePipeline.Empty;
        // Passing the current pipeline instance returns this, which the replaceGeometry overload
        // relies on to skip remapping.
        if (!ReferenceEquals(pipeline, Pipeline))
        {
            return this with
            {
                Pipeline = pipeline
            };
        }
        return this;
    }

    public BraretorImageDocument WithPipeline(BraretorImagePipeline pipeline, bool replaceGeometry)
    {
        BraretorImageDocument withPipeline = WithPipeline(pipeline);
        // Remapping is skipped when not requested, when the pipeline did not change, or when there
        // are no overlays to move.
        if (!replaceGeometry || ReferenceEquals(withPipeline, this) || (LayerList.IsEmpty && AnnotationList.IsEmpty))
            return withPipeline;
        System.Numerics.Matrix3x2 transform, transform2;
        // If either pipeline cannot give a transform for the source size, the new pipeline is
        // applied but overlays keep their coordinates.
        if (!Pipeline.TryGetTransform(SourceSize, out transform) || !withPipeline.Pipeline.TryGetTransform(SourceSize, out transform2))
            return withPipeline;
        System.Numerics.Matrix3x2 invert;
        if (!System.Numerics.Matrix3x2.Invert(transform, out invert))
            return withPipeline;
        // System.Numerics multiplies row vectors from the left, so a point goes through the
        // inverse of the old transform back to source space and then through the new one. Example:
        // old scale 2 and new scale 3 give invert scale 0.5 times 3, so an overlay at (10,10)
        // moves to (15,15).
        System.Numerics.Matrix3x2 matrix = invert * transform2;
        if (!IsNearlyIdentity(matrix))
            return withPipeline.TransformOverlays(matrix);
        return withPipeline;
    }

    public BraretorImageDocument AddOperation(IBraretorImageOperation operation, bool replaceGeometry)
    {
        return WithPipeline(Pipeline.Add(operation), replaceGeometry);
    }

    /// <summary>
    /// Only an exact identity short-circuits; any other matrix rebuilds both lists by transforming
    /// every layer and annotation.
    /// </summary>
    public BraretorImageDocument TransformOverlays(System.Numerics.Matrix3x2 matrix)
    {
        if (matrix.IsIdentity)
            return this;
        return this with
        {
            LayerList = System.Collections.Immutable.ImmutableList.Create<BraretorLayer>(LayerList.Select((BraretorLayer l) => l.Transform(matrix)).ToArray()),
            AnnotationList = System.Collections.Immutable.ImmutableList.Create<BraretorAnnotation>(AnnotationList.Select((BraretorAnnotation a) => a.Transform(matrix)).ToArray())
        };
    }

    /// <summary>
    /// The linear part must match identity within 1e-6, while the translation may be off by up to
    /// 0.001, so rounding drift from inverting and multiplying does not trigger a remap.
    /// </summary>
    private static bool IsNearlyIdentity(System.Numerics.Matrix3x2 m)
    {
        return MathF.Abs(m.M11 - 1.0f) < 1e-06f && MathF.Abs(m.M22 - 1.0f) < 1e-06f && MathF.Abs(m.M12) < 1e-06f && MathF.Abs(m.M21) < 1e-06f && MathF.Abs(m.M31) < 0.001f && MathF.Abs(m.M32) < 0.001f;
    }

    /// <summary>
    /// New layers are appended at the end of the top-level list, never inside a group.
    /// </summary>
    public BraretorImageDocument AddLayer(BraretorLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);
        return this with
        {
            LayerList = LayerList.Add(layer)
        };
    }

    /// <summary>
    /// The layer is matched by Id anywhere in the tree; an unknown Id or the same instance already
    /// in place returns this document.
    /// </summary>
    public BraretorImageDocument UpdateLayer(BraretorLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);
        return EditLayers(layer.Id, (System.Collections.Immutable.ImmutableList<BraretorLayer> list, int index) =>
        {
            if (ReferenceEquals(list[index], layer))
                return list;
            return list.SetItem(index, layer);
        });
    }
    
    public BraretorImageDocument RemoveLayer(Guid id)
    {
        return EditLayers(id, (System.Collections.Immutable.ImmutableList<BraretorLayer> list, int index) => list.RemoveAt(index));
    }
    
    /// <summary>
    /// The move stays within the list that holds the layer, and the target index is clamped to that
    /// list. Example: in [A,B,C], moving A to 10 clamps to 2; removing gives [B,C], inserting at 2
    /// gives [B,C,A].
    /// </summary>
    public BraretorImageDocument MoveLayer(Guid id, int index)
    {
        return EditLayers(id, (System.Collections.Immutable.ImmutableList<BraretorLayer> list, int from) =>
        {
            int num = Math.Clamp(index, 0, list.Count - 1);
            if (num != from)
                return list.RemoveAt(from).Insert(num, list[from]);
            return list;
        });
    }

    /// <summary>
    /// The copy goes right after the original in the same list; copyId stays null when the id is
    /// not found.
    /// </summary>
    public BraretorImageDocument DuplicateLayer(Guid id, out Guid? copyId)
    {
        System.Nullable<Guid> made = null;
        BraretorImageDocument braretorImageDocument = EditLayers(id, (System.Collections.Immutable.ImmutableList<BraretorLayer> list, int index) =>
        {
            BraretorLayer item = list[index].WithNewIds();
            made = item.Id;
            return list.Insert(index + 1, item);
        });
        copyId = made;
        return braretorImageDocument;
    }
    
    public BraretorLayer FindLayer(Guid id)
    {
        if (!TryLocateLayer(id, out BraretorGroupLayer parent, out int index))
            return null;
        // A null parent means the layer sits in the top-level list, so the index refers to it.
        return (parent?.Layers ?? LayerList)[index];
    }

    public bool TryLocateLayer(Guid id, out BraretorGroupLayer parent, out int index)
    {
        return Locate(LayerList, null, id, out parent, out index);
    }

    /// <summary>
    /// Each level's own items are checked before any group is searched, so a match among direct
    /// children wins over one nested deeper; groups are then searched depth-first in list order.
    /// </summary>
    internal static bool Locate(System.Collections.Generic.IReadOnlyList<BraretorLayer> list, BraretorGroupLayer owner, Guid id, out BraretorGroupLayer parent, out int index)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (!(list[i].Id != id))
            {
                parent = owner;
                index = i;
                return true;
            }
        }
        foreach (BraretorLayer item in list)
        {
            if (item is BraretorGroupLayer braretorGroupLayer && Locate(braretorGroupLayer.Layers, braretorGroupLayer, id, out parent, out index))
                return true;
        }
        parent = null;
        index = -1;
        return false;
    }

    public BraretorImageDocument GroupLayers(System.Collections.Generic.IEnumerable<Guid> ids, out Guid? groupId, string name = null)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Duplicate ids collapse in the set, and ids not found in the tree are ignored.
        System.Collections.Generic.HashSet<Guid> wanted = ids.ToHashSet();
        groupId = null;
        if (wanted.Count == 0)
            return this;
        BraretorGroupLayer braretorGroupLayer = null;
        int num = 0;
        foreach (Guid item in wanted)
        {
            // Every found layer must have the same parent as the first one, which is null for the
            // top level, or the call throws.
            if (TryLocateLayer(item, out BraretorGroupLayer parent, out int _))
            {
                if (num++ > 0 && !ReferenceEquals(parent, braretorGroupLayer))
                    throw new ArgumentException("Only layers in the same list, the document's or one group's, can be grouped together.", "ids");
                braretorGroupLayer = parent;
            }
        }
        if (num == 0)
            return this;
        System.Collections.Immutable.ImmutableList<BraretorLayer> immutableList = braretorGroupLayer?.LayerList ?? LayerList;
        BraretorLayer[] array = immutableList.Where((BraretorLayer l) => wanted.Contains(l.Id)).ToArray();
        BraretorGroupLayer braretorGroupLayer2 = new BraretorGroupLayer(array)
        {
            Name = name
        };
        // The group takes the place of the selected layers, keeping their relative order inside
        // it. Example: in [A,B,C,D], grouping A and C gives last index 2; removing both leaves
        // [B,D], and inserting at 2-(2-1)=1 gives [B,G,D].
        int index = immutableList.FindLastIndex((BraretorLayer l) => wanted.Contains(l.Id));
        System.Collections.Immutable.ImmutableList<BraretorLayer> layers2 = immutableList.RemoveAll((BraretorLayer l) => wanted.Contains(l.Id)).Insert(index - (array.Length - 1), braretorGroupLayer2);
        groupId = braretorGroupLayer2.Id;
        // For a nested selection the changed parent is swapped back into the tree through
        // UpdateLayer, which finds it by its unchanged Id.
        if (braretorGroupLayer != null)
            return UpdateLayer(braretorGroupLayer with
            {
                Layers = layers2
            });
        return this with
        {
            LayerList = layers2
        };
    }
    
    /// <summary>
    /// The group's children are spliced in at the group's own index in the same order; an id that
    /// is not a group leaves the document unchanged.
    /// </summary>
    public BraretorImageDocument Ungroup(Guid groupId)
    {
        return EditLayers(groupId, delegate(System.Collections.Immutable.ImmutableList<BraretorLayer> list, int index)
        {
            if (list[index] is not BraretorGroupLayer obj)
                return list;
            return list.RemoveAt(index).InsertRange(index, obj.LayerList);
        });
    }
    
    public BraretorImageDocument MoveLayerIntoGroup(Guid id, Guid groupId)
    {
        // Nothing moves when the ids match, either layer is missing, the target is not a group, or
        // the target sits inside the moved group, which would put a group into itself.
        if ((id == groupId || FindLayer(id) is not BraretorLayer layer2 || !(FindLayer(groupId) is BraretorGroupLayer)) || (layer2 is BraretorGroupLayer group && Contains(group, groupId)))
            return this;
        BraretorImageDocument document = RemoveLayer(id);
        // The group is looked up again after removal, since taking the layer out of it or its
        // ancestors rebuilds those group records.
        if (!(document.FindLayer(groupId) is BraretorGroupLayer parent))
            return this;
        // The moved layer is appended as the group's last child.
        return document.UpdateLayer(parent with
        {
            Layers = parent.LayerList.Add(layer2)
        });
    }
    
    public BraretorImageDocument MoveLayerOutOfGroup(Guid id)
    {
        // A top-level layer has no group to leave, so the document is returned unchanged.
        if (!TryLocateLayer(id, out BraretorGroupLayer parent, out int index) || parent == null)
            return this;
        BraretorLayer layer = parent.LayerList[index];
        // First the layer is removed from its parent. The updated parent keeps its Id, so
        // EditLayers can then find it and insert the layer just after it in the grandparent's
        // list.
        return UpdateLayer(parent with
        {
            Layers = parent.LayerList.RemoveAt(index)
        }).EditLayers(parent.Id, (System.Collections.Immutable.ImmutableList<BraretorLayer> list, int at) => list.Insert(at + 1, layer));
    }

    /// <summary>
    /// Searches the group's whole subtree, not only its direct children.
    /// </summary>
    private static bool Contains(BraretorGroupLayer group, Guid id)
    {
        return group.LayerList.Any((BraretorLayer l) => l.Id == id || l is BraretorGroupLayer group2 && Contains(group2, id));
    }

    /// <summary>
    /// Returns null when the id is found nowhere, and returns the same list instance when the
    /// change altered nothing, which lets every caller tell "not found" and "no change" apart from
    /// a real edit.
    /// </summary>
    internal static System.Collections.Immutable.ImmutableList<BraretorLayer> EditIn(System.Collections.Immutable.ImmutableList<BraretorLayer> list, Guid id, Func<System.Collections.Immutable.ImmutableList<BraretorLayer>, int, System.Collections.Immutable.ImmutableList<BraretorLayer>> change)
    {
        int num = list.FindIndex((BraretorLayer l) => l.Id == id);
        if (num >= 0)
            return change(list, num);
        for (int i = 0; i < list.Count; i++)
        {
            if (!(list[i] is BraretorGroupLayer braretorGroupLayer))
                continue;
            System.Collections.Immutable.ImmutableList<BraretorLayer> immutableList = EditIn(braretorGroupLayer.LayerList, id, change);
            if (immutableList != null)
            {
                // Only a changed child list causes the enclosing group to be rebuilt; that rebuild
                // carries up through each level of recursion to the root.
                if (immutableList != braretorGroupLayer.LayerList)
                    return list.SetItem(i, braretorGroupLayer with
                    {
                        Layers = immutableList
                    });
                return list;
            }
        }
        return null;
    }

    /// <summary>
    /// An unknown id or an unchanged list both return this document.
    /// </summary>
    private BraretorImageDocument EditLayers(Guid id, Func<System.Collections.Immutable.ImmutableList<BraretorLayer>, int, System.Collections.Immutable.ImmutableList<BraretorLayer>> change)
    {
        System.Collections.Immutable.ImmutableList<BraretorLayer> immutableList = EditIn(LayerList, id, change);
        if (immutableList != null && immutableList != LayerList)
        {
            return this with
            {
                LayerList = immutableList
            };
        }
        return this;
    }
    
    public BraretorImageDocument AddAnnotation(BraretorAnnotation annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        return this with
        {
            AnnotationList = AnnotationList.Add(annotation)
        };
    }
    
    /// <summary>
    /// Annotations are appended in enumeration order after the existing ones.
    /// </summary>
    public BraretorImageDocument AddAnnotations(System.Collections.Generic.IEnumerable<BraretorAnnotation> annotations)
    {
        ArgumentNullException.ThrowIfNull(annotations);
        return this with
        {
            AnnotationList = AnnotationList.AddRange(annotations)
        };
    }
    
    /// <summary>
    /// Annotations form a flat list; the first one with a matching Id is replaced, and an unknown
    /// Id returns this document.
    /// </summary>
    public BraretorImageDocument UpdateAnnotation(BraretorAnnotation annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        int num = AnnotationList.FindIndex((BraretorAnnotation a) => a.Id == annotation.Id);
        if (num >= 0)
        {
            return this with
            {
                AnnotationList = AnnotationList.SetItem(num, annotation)
            };
        }
        return this;
    }
    
    public BraretorImageDocument RemoveAnnotation(Guid id)
    {
        int num = AnnotationList.FindIndex((BraretorAnnotation a) => a.Id == id);
        if (num >= 0)
        {
            return this with
            {
                AnnotationList = AnnotationList.RemoveAt(num)
            };
        }
        return this;
    }
    
    public BraretorAnnotation FindAnnotation(Guid id)
    {
        return AnnotationList.FirstOrDefault((BraretorAnnotation a) => a.Id == id);
    }

    /// <summary>
    /// Moves the annotation to the end of the list. Because GetRenderOrder sorts by ZIndex first,
    /// list position decides order only among annotations with equal ZIndex.
    /// </summary>
    public BraretorImageDocument BringToFront(Guid id)
    {
        int num = AnnotationList.FindIndex((BraretorAnnotation a) => a.Id == id);
        if (num < 0 || num == AnnotationList.Count - 1)
            return this;
        BraretorAnnotation braretorAnnotation = AnnotationList[num];
        return this with
        {
            AnnotationList = AnnotationList.RemoveAt(num).Add(braretorAnnotation)
        };
    }

    public BraretorImageDocument SendToBack(Guid id)
    {
        int num = AnnotationList.FindIndex((BraretorAnnotation a) => a.Id == id);
        // Covers both a missing id and an annotation already first.
        if (num <= 0)
            return this;
        BraretorAnnotation braretorAnnotation = AnnotationList[num];
        return this with
        {
            AnnotationList = AnnotationList.RemoveAt(num).Insert(0, braretorAnnotation)
        };
    }

    /// <summary>
    /// Redaction annotations always come before all others, so they are drawn first, and each group
    /// is sorted by ZIndex and then by list index. Example: [T(z1), R(z5) redaction, S(z0)] gives
    /// [R, S, T].
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<BraretorAnnotation> GetRenderOrder()
    {
        System.Collections.Generic.IEnumerable<(BraretorAnnotation, int)> enumerable = AnnotationList.Select((a, i) => (a, i));
        System.Collections.Generic.List<BraretorAnnotation> list = new System.Collections.Generic.List<BraretorAnnotation>();
        list.AddRange(enumerable.Where(((BraretorAnnotation, int) x) => x.Item1 is BraretorRedactionAnnotation).OrderBy(((BraretorAnnotation, int) x) => x.Item1.ZIndex).ThenBy(((BraretorAnnotation, int) x) => x.Item2)
            .Select(((BraretorAnnotation, int) x) => x.Item1));
        list.AddRange(enumerable.Where(((BraretorAnnotation, int) x) => !(x.Item1 is BraretorRedactionAnnotation)).OrderBy(((BraretorAnnotation, int) x) => x.Item1.ZIndex).ThenBy(((BraretorAnnotation, int) x) => x.Item2)
            .Select(((BraretorAnnotation, int) x) => x.Item1));
        return list.AsReadOnly();
    }

    public BraretorAnnotation HitTest(System.Numerics.Vector2 point, float tolerance = 4f)
    {
        System.Collections.Generic.IReadOnlyList<BraretorAnnotation> renderOrder = GetRenderOrder();
        // Walks the render order backwards so the annotation drawn last, the topmost one, wins;
        // hidden and locked annotations are skipped.
        for (int num = renderOrder.Count - 1; num >= 0; num--)
        {
            BraretorAnnotation braretorAnnotation = renderOrder[num];
            if (braretorAnnotation.IsVisible && !braretorAnnotation.IsLocked && braretorAnnotation.HitTest(point, tolerance))
                return braretorAnnotation;
        }
        return null;
    }

}
