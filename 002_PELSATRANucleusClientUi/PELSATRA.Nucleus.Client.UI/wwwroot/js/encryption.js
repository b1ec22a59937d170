// Encryption for EncryptionService: AES-GCM in the browser's Web Crypto. The service's key bytes are
// hashed with SHA-256 into the AES key; the Base64 text holds the 12-byte IV, then the cipher text.
async function importKey(keyBytes) {
    const digest = await crypto.subtle.digest("SHA-256", new Uint8Array(keyBytes));
    return crypto.subtle.importKey("raw", digest, { name: "AES-GCM" }, false, ["encrypt", "decrypt"]);
}

function toBase64(bytes) {
    let text = "";
    for (let i = 0; i < bytes.length; i++) {
        text += String.fromCharCode(bytes[i]);
    }
    return btoa(text);
}

function fromBase64(base64) {
    const text = atob(base64);
    const bytes = new Uint8Array(text.length);
    for (let i = 0; i < text.length; i++) {
        bytes[i] = text.charCodeAt(i);
    }
    return bytes;
}

export async function encryptText(text, keyBytes) {
    const key = await importKey(keyBytes);
    const iv = crypto.getRandomValues(new Uint8Array(12));
    const cipher = new Uint8Array(await crypto.subtle.encrypt({ name: "AES-GCM", iv }, key, new TextEncoder().encode(text)));
    const result = new Uint8Array(iv.length + cipher.length);
    result.set(iv, 0);
    result.set(cipher, iv.length);
    return toBase64(result);
}

export async function decryptText(base64, keyBytes) {
    const key = await importKey(keyBytes);
    const bytes = fromBase64(base64);
    const plain = await crypto.subtle.decrypt({ name: "AES-GCM", iv: bytes.slice(0, 12) }, key, bytes.slice(12));
    return new TextDecoder().decode(plain);
}
