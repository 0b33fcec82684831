// FTP2Web client scripts: the admin panel's views, option toggles and help bubbles, the user panel's check boxes.

function $id(id) { return document.getElementById(id); }

// Checks or clears all check boxes of a grid as the "[..]" row's check box is
function selectCheckBoxes(gridClientId, checkBoxClientId) {
    var grid = $id(gridClientId), box = $id(checkBoxClientId);
    if (!grid || !box) return;
    var inputs = grid.getElementsByTagName('input');
    for (var i = 0; i < inputs.length; i++)
        if (inputs[i].type == 'checkbox' && !inputs[i].disabled) inputs[i].checked = box.checked;
}

var views = ['pnAccountsView', 'pnFoldersView', 'pnSettingsView', 'pnLicenseView'];

// Shows one view of the admin panel and marks its tab (the tab image of a view is named img..., as the view pn...)
function selectView(viewId) {
    for (var i = 0; i < views.length; i++) {
        var view = $id(views[i]), tab = $id(views[i].replace('pn', 'img'));
        if (view) view.style.display = views[i] == viewId ? 'block' : 'none';
        if (tab) tab.parentNode.style.fontWeight = views[i] == viewId ? 'bold' : 'normal';
    }
    setPanelsWidth();
}

// Disables the text box while the radio button is checked
function toggleOptions(radioId, textId) {
    var radio = $id(radioId), text = $id(textId);
    if (radio && text) text.disabled = radio.checked;
}

// Clears password fields that still hold the stub of an unchanged password
function resetFields() {
    for (var i = 0; i < arguments.length; i++) {
        var field = $id(arguments[i]);
        if (field && field.value == '************') field.value = '';
    }
}

// Help bubbles: an element dhb... holds a help icon and a hidden text, shown in tipBox while the pointer is on it
var tips = ['dhbFolderPermissions', 'dhbConcealFtpName'], tipBox;

function createTips() {
    tipBox = document.createElement('div');
    tipBox.style.cssText = 'position:absolute;display:none;max-width:300px;padding:4px;border:1px solid #999;background:#ffffe1';
    document.body.appendChild(tipBox);
}

function showTips() {
    for (var i = 0; i < tips.length; i++) {
        var bubble = $id(tips[i]);
        if (!bubble || !tipBox) continue;
        bubble.onmouseover = function (e) {
            e = e || window.event;
            tipBox.innerHTML = this.getElementsByTagName('span')[0].innerHTML;
            tipBox.style.left = (e.clientX + document.documentElement.scrollLeft + 12) + 'px';
            tipBox.style.top = (e.clientY + document.documentElement.scrollTop + 12) + 'px';
            tipBox.style.display = 'block';
        };
        bubble.onmouseout = function () { tipBox.style.display = 'none'; };
    }
}

// Hides or shows the bubbles' icons (the bubble's invokers) and hides a shown bubble
function setTipsInv(display) {
    for (var i = 0; i < tips.length; i++) if ($id(tips[i])) $id(tips[i]).style.display = display;
    if (tipBox) tipBox.style.display = 'none';
}
function hideTipsInv() { setTipsInv('none'); }
function showTipsInv() { setTipsInv(''); }

// Gives the panels of the shown view the width of the widest, so that no grid sticks out of its panel
function setPanelsWidth() {
    for (var i = 0; i < views.length; i++) {
        var view = $id(views[i]), panels = [], width = 0;
        if (!view || view.style.display == 'none') continue;
        var divs = view.getElementsByTagName('div');
        for (var j = 0; j < divs.length; j++)
            if (divs[j].className == 'panel') { divs[j].style.minWidth = ''; panels.push(divs[j]); width = Math.max(width, divs[j].scrollWidth); }
        for (var k = 0; k < panels.length; k++) panels[k].style.minWidth = (width - 16) + 'px';
    }
}

// Shows the error of an asynchronous postback (the page's AsyncPostBackErrorMessage) in the error panel
window.addEventListener('load', function () {
    if (!window.Sys || !Sys.WebForms) return;
    Sys.WebForms.PageRequestManager.getInstance().add_endRequest(function (sender, args) {
        if (!args.get_error() || !$id('pnError') || !$id('lblError')) return;
        $id('lblError').innerHTML = args.get_error().message.replace(/^[^:]*: /, '');
        $id('pnError').style.display = 'block';
        args.set_errorHandled(true);
    });
});
