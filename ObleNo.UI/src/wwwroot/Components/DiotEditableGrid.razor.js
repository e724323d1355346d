// Module for DiotGridInterop: arrow keys move between the grid's inputs by their data-row and
// data-column. Left and right leave a cell only when the caret is at its start or end.
const handlers = new WeakMap();
const moves = { ArrowUp: [-1, 0], ArrowDown: [1, 0], ArrowLeft: [0, -1], ArrowRight: [0, 1] };

export function initialize(root) {
    const onKeyDown = event => {
        const input = event.target;
        const move = moves[event.key];
        if (!move || !(input instanceof HTMLInputElement) || input.dataset.row === undefined) return;
        if (move[1] < 0 && (input.selectionStart !== 0 || input.selectionEnd !== 0)) return;
        if (move[1] > 0 && input.selectionEnd !== input.value.length) return;
        const row = Number(input.dataset.row) + move[0];
        const column = Number(input.dataset.column) + move[1];
        const next = root.querySelector(`input[data-row="${row}"][data-column="${column}"]`);
        if (!next) return;
        event.preventDefault();
        next.focus();
        next.select();
    };
    root.addEventListener("keydown", onKeyDown);
    handlers.set(root, onKeyDown);
}

export function dispose(root) {
    const onKeyDown = handlers.get(root);
    if (onKeyDown) root.removeEventListener("keydown", onKeyDown);
    handlers.delete(root);
}
