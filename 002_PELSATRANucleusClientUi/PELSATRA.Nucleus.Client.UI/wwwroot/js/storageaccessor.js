// Browser storage for BrowserStorageService: localStorage and sessionStorage by key.
export function GetLocalStorage(key) {
    return localStorage.getItem(key);
}

export function SetLocalStorage(key, value) {
    localStorage.setItem(key, value);
}

export function RemoveLocalStorage(key) {
    localStorage.removeItem(key);
}

export function ClearLocalStorage() {
    localStorage.clear();
}

export function GetSessionStorage(key) {
    return sessionStorage.getItem(key);
}

export function SetSessionStorage(key, value) {
    sessionStorage.setItem(key, value);
}

export function RemoveSessionStorage(key) {
    sessionStorage.removeItem(key);
}

export function ClearSessionStorage() {
    sessionStorage.clear();
}
