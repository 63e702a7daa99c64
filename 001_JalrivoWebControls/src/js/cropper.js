
/**
 * Puts a Cropper.Img on the image, showing the area (x, y, width, height) at once, and writes
 * every chosen area as "x;y;w;h" in display pixels into the hidden field cordsFieldId.
 * ratio is the area's height / width, held when maintainAspectRatio is 1; 0 as a minimum means none.
 */
function InitCrop(imageId, minWidth, minHeight, x, y, width, height, cordsFieldId, captureKeys, maintainAspectRatio, ratio) {
    new Cropper.Img(imageId, {
        minWidth: minWidth,
        minHeight: minHeight,
        ratioDim: maintainAspectRatio == 1 ? { x: 1000, y: Math.round(ratio * 1000) } : { x: 0, y: 0 },
        onloadCoords: { x1: x, y1: y, x2: x + width, y2: y + height },
        displayOnInit: true,
        captureKeys: captureKeys,
        autoIncludeCSS: false,
        onEndCrop: function (coords, dimensions) {
            $(cordsFieldId).value = [coords.x1, coords.y1, dimensions.width, dimensions.height].map(Math.round).join(';');
        }
    });
}
