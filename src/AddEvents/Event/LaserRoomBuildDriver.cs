/*
 * A Unity component, registered with Il2Cpp in its static constructor, that spreads a laser room
 * build across frames. LaserRoomManager starts it with Begin, passing a generation and a list of
 * items. Each Update builds a limited number of items through the manager and stops if that
 * generation is no longer active. When the list is finished it logs the totals and disables
 * itself.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace AddEvents;

internal sealed class LaserRoomBuildDriver : MonoBehaviour
{
    private LaserRoomManager _manager;
    private List<LaserRoomManager.LaserRoomBuildItem> _items;
    private int _generation;
    private int _index;
    private int _built;
    private int _perFrame = 4;
    private uint _layoutId;
    private int _definitionCount;

    static LaserRoomBuildDriver()
    {
        ClassInjector.RegisterTypeInIl2Cpp<LaserRoomBuildDriver>();
    }

    internal void Begin(
        LaserRoomManager manager,
        int generation,
        uint layoutId,
        int definitionCount,
        List<LaserRoomManager.LaserRoomBuildItem> items,
        int perFrame)
    {
        _manager = manager;
        _generation = generation;
        _layoutId = layoutId;
        _definitionCount = definitionCount;
        _items = items;
        _index = 0;
        _built = 0;
        // The budget is clamped to at least 1, so a zero or negative value still makes progress
        // every frame.
        _perFrame = Mathf.Max(1, perFrame);
        enabled = true;
    }

    internal void Cancel()
    {
        _items = null;
        _manager = null;
        enabled = false;
    }

    private void Update()
    {
        if (_manager == null || _items == null)
        {
            enabled = false;
            return;
        }

        if (!_manager.IsBuildGenerationActive(_generation))
        {
            Cancel();
            return;
        }

        var budget = _perFrame;
        // The condition budget-- > 0 compares before it decrements, so with _perFrame 4 and 10
        // items the frames build indexes 0–3, then 4–7, then 8–9 and finish.
        while (budget-- > 0 && _items != null && _index < _items.Count)
        {
            // An item counts as built only when BuildDeferredItem returns true, but the index
            // advances either way, so an item that fails is not retried.
            if (_manager.BuildDeferredItem(_generation, _items[_index]))
            {
                _built++;
            }

            _index++;
        }

        if (_items != null && _index >= _items.Count)
        {
            AddEventsRuntime.Log?.LogMessage(
                $"LaserRoom deferred build complete: LevelLayoutData={_layoutId}, Definitions={_definitionCount}, Lasers={_built}.");
            Cancel();
        }
    }
}
