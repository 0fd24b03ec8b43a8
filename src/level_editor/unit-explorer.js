// Lists the components of the explorer's unit. A click toggles a component in the picked set and
// hands the set to the view model's EditComponents; an empty set resets the scope to the unit.
// The host binds the UnitExplorerViewModel to the page as window.viewModel.
(function (view_model) {
    var picked = [];
    var list = document.getElementById("unit-explorer-components");

    view_model.CurrentUnitViewModel.Components.forEach(function (component) {
        var item = document.createElement("li");
        item.textContent = component;
        item.onclick = function () {
            var index = picked.indexOf(component);
            if (index < 0)
                picked.push(component);
            else
                picked.splice(index, 1);
            item.classList.toggle("picked", index < 0);
            view_model.EditComponents(picked.slice());
        };
        list.appendChild(item);
    });
})(window.viewModel);
